/*
 * Creates a floating text glyph as a child of a character and moves it every frame. Attach builds
 * a host object under the character at its eye height plus the configured offset, then Build adds
 * a child TextMeshPro styled from the marker settings. LateUpdate then bobs the host around that
 * stored height and turns it along the camera's line of sight.
 */
using Jotunn.Managers;
using TMPro;
using UnityEngine;

namespace DvergrRedux
{
    /// <summary>
    /// Floats above whichever Dvergr propositioned us the active quest, so the one worth talking to can be
    /// picked out of a group.
    ///
    /// It is parented to the character, bobs gently and always faces the camera.
    /// </summary>
    internal class QuestMarker : MonoBehaviour
    {
        private static readonly Color DefaultColor = new Color(1f, 0.82f, 0.29f, 1f);
        private static readonly Color DefaultOutlineColor = Color.black;

        private const float BobSpeed = 2.5f;
        private const float BobAmplitude = 0.06f;

        /// <summary>
        /// Resting local height, fixed when the marker is built, so changing the offset setting
        /// later does not move an existing marker.
        /// </summary>
        private float baseHeight;

        public static QuestMarker Attach(Character character)
        {
            var host = new GameObject("DvergrRedux_QuestMarker");
            // Parenting with worldPositionStays false keeps the local position set below relative
            // to the character.
            host.transform.SetParent(character.transform, false);

            // Eye height in the character's own space, plus the configured offset.
            float localEye = character.transform.InverseTransformPoint(character.GetEyePoint()).y;
            float height = localEye + DvergrRedux.MarkerHeightOffset.Value;
            host.transform.localPosition = new Vector3(0f, height, 0f);

            QuestMarker marker = host.AddComponent<QuestMarker>();
            marker.Build(height);
            return marker;
        }

        private void Build(float height)
        {
            baseHeight = height;

            var glyphObject = new GameObject("Glyph");
            glyphObject.transform.SetParent(transform, false);

            TextMeshPro text = glyphObject.AddComponent<TextMeshPro>();
            // Without a GUIManager the text keeps whatever font the TextMeshPro component starts
            // with.
            if (GUIManager.Instance != null)
            {
                text.font = GUIManager.Instance.TMP_AveriaSansLibre;
            }

            text.text = DvergrRedux.MarkerGlyph.Value;
            text.fontSize = DvergrRedux.MarkerSize.Value;
            text.fontStyle = FontStyles.Bold;
            text.alignment = TextAlignmentOptions.Center;
            text.color = UiSettings.ResolveColor(DvergrRedux.MarkerColor, DefaultColor);

            text.outlineWidth = DvergrRedux.MarkerOutlineWidth.Value;
            text.outlineColor = UiSettings.ResolveColor(DvergrRedux.MarkerOutlineColor, DefaultOutlineColor);
        }

        private void LateUpdate()
        {
            // With speed 2.5 and amplitude 0.06 the glyph swings 0.06 units above and below
            // baseHeight, one full cycle every 2π/2.5, about 2.5 seconds.
            transform.localPosition = new Vector3(0f, baseHeight + Mathf.Sin(Time.time * BobSpeed) * BobAmplitude, 0f);

            Camera camera = Camera.main;
            if (camera != null)
            {
                transform.rotation = Quaternion.LookRotation(transform.position - camera.transform.position);
            }
        }
    }
}
