/*
 * Restyles existing Unity UI hierarchies with Jatify UI's cards, fonts and theme colours, reaching
 * every Jatify member through reflection. Init resolves the plugin instance, theme, Box,
 * corner-knot and font members once. Available gates both public entry points on those members
 * plus a live theme object. Skin walks a whole panel and SkinRow a single list row. Both sort
 * images by name and by their Button, wrap them in cards built by Card, then restyle TMP and
 * legacy text. A shared set of styled objects lets passes run repeatedly over one hierarchy
 * without painting anything twice, and exceptions are logged once and otherwise swallowed.
 */
using BepInEx.Bootstrap;
using HarmonyLib;
using System;
using System.Collections.Generic;
using System.Reflection;
using TMPro;
using UnityEngine;
using UnityEngine.UI;

namespace DvergrRedux
{
    // Optional Jatify UI integration. When Jatify UI is installed, panels, list
    // rows and buttons wear its card shapes, fonts and theme colours.
    //
    // Every call goes through reflection and degrades to the normal look if
    // Jatify is absent or its internal layout changes.
    internal static class JatifyStyle
    {
        /// <summary>
        /// BepInEx plugin GUID looked up in the chainloader; without it Init resolves nothing and
        /// Available stays false.
        /// </summary>
        private const string Guid = "jatify.ui";
        /// <summary>
        /// String handed to Jatify's Box as its name argument and searched for by IsOurs and
        /// SkinRow, so cards added here are recognised and skipped on later passes.
        /// </summary>
        private const string Marker = "JatifyCard";

        private const float DefaultRadius = 12f; // Jatify's base Radius preset.
        /// <summary>
        /// Radius for row, button and inner panel cards; only the outer panel uses the theme's own
        /// radius.
        /// </summary>
        private const float CardRadius = 9f;
        private const float CardInset = 2f;      // Gap between card outline and its fill.
        /// <summary>
        /// Knot size handed to Jatify's Corners for the outer panel.
        /// </summary>
        private const int CornerKnotSize = 12;

        /// <summary>
        /// Once the styled set grows past this count, Mark purges entries whose Unity objects have
        /// been destroyed before adding.
        /// </summary>
        private const int MostTrackedStyles = 4096;

        /// <summary>
        /// Recolor keeps a colour only when both its HSV saturation and its value exceed these
        /// limits.
        /// </summary>
        private const float VividSaturation = 0.35f;
        private const float VividBrightness = 0.3f;

        /// <summary>
        /// Used when the theme lacks a colour field or its value won't parse; the Accent pair also
        /// serves rows and buttons.
        /// </summary>
        private static readonly Color GlassFallback = new Color(0.08f, 0.08f, 0.09f, 0.92f);
        private static readonly Color GlassLineFallback = new Color(1f, 1f, 1f, 0.15f);
        private static readonly Color RaisedFallback = new Color(0.17f, 0.17f, 0.20f, 0.90f);
        private static readonly Color LineFallback = new Color(1f, 1f, 1f, 0.16f);
        private static readonly Color AccentFallback = new Color(0.13f, 0.84f, 0.49f, 1f);
        private static readonly Color AccentSoftFallback = new Color(0.13f, 0.84f, 0.49f, 0.14f);

        // Tints for a list row's button.
        private static readonly Color RowNormalTint = new Color(0.85f, 0.85f, 0.85f, 1f);
        /// <summary>
        /// Rows tint their card outline, so these multiply the line colour; highlighted and
        /// selected use white to show it at full strength.
        /// </summary>
        private static readonly Color RowPressedTint = new Color(0.70f, 0.70f, 0.70f, 1f);
        private static readonly Color RowDisabledTint = new Color(0.50f, 0.50f, 0.50f, 1f);

        // Tints for standalone action buttons.
        private static readonly Color ButtonNormalTint = new Color(0.90f, 0.90f, 0.90f, 1f);
        /// <summary>
        /// Buttons tint the accent fill instead; selected reuses the normal tint rather than white.
        /// </summary>
        private static readonly Color ButtonPressedTint = new Color(0.75f, 0.75f, 0.75f, 1f);
        private static readonly Color ButtonDisabledTint = new Color(0.35f, 0.35f, 0.38f, 1f);

        /// <summary>
        /// One-shot guard: Init runs its lookups only on the first call, so a failed hook is never
        /// retried.
        /// </summary>
        private static bool tried;
        /// <summary>
        /// Set by Init only when the Instance field, the ThemeData property and the Box method all
        /// resolved.
        /// </summary>
        private static bool available;
        /// <summary>
        /// Reflection handles into Jatify; corners and the font members may stay null even when
        /// available is true, so their users check them.
        /// </summary>
        private static FieldInfo pluginInstance;
        private static PropertyInfo themeData;
        private static MethodInfo box;
        private static MethodInfo corners;
        private static FieldInfo fontMedium;
        private static FieldInfo fontBold;
        private static PropertyInfo fontNorse;
        /// <summary>
        /// Lets Warn log only the first styling failure.
        /// </summary>
        private static bool warned;

        // Objects already skinned, so a second pass can't paint the same one twice.
        private static readonly HashSet<UnityEngine.Object> styled =
            new HashSet<UnityEngine.Object>();

        /// <summary>
        /// True only when Init succeeded and the plugin currently exposes a theme; the theme check
        /// runs on every read, so a missing instance turns styling off without re-running Init.
        /// </summary>
        internal static bool Available
        {
            get
            {
                Init();
                return available && Theme() != null;
            }
        }

        private static void Init()
        {
            if (tried) return;
            tried = true;

            // Plugin absent: return silently, leaving available false and logging nothing.
            if (!Chainloader.PluginInfos.ContainsKey(Guid)) return;
            try
            {
                Type plugin = AccessTools.TypeByName("Jatify.UI.Plugin");
                Type kit = AccessTools.TypeByName("Jatify.UI.Kit");
                Type knots = AccessTools.TypeByName("Jatify.UI.Knots");
                Type fonts = AccessTools.TypeByName("Jatify.UI.Fonts");
                // Knots and Fonts are optional; only Plugin and Kit are required.
                if (plugin == null || kit == null) return;

                pluginInstance = AccessTools.Field(plugin, "Instance");
                themeData = AccessTools.Property(plugin, "ThemeData");
                // Box must match this exact parameter list of parent, name, fill, line and radius;
                // any other shape leaves box null and disables styling.
                box = AccessTools.Method(kit, "Box", new[] { typeof(Transform), typeof(string), typeof(Color), typeof(Color), typeof(float) });
                corners = knots != null
                    ? AccessTools.Method(knots, "Corners", new[] { typeof(Image), typeof(Image), typeof(int), typeof(Color), typeof(Transform) })
                    : null;
                if (fonts != null)
                {
                    fontMedium = AccessTools.Field(fonts, "Medium");
                    fontBold = AccessTools.Field(fonts, "Bold");
                    fontNorse = AccessTools.Property(fonts, "Norse");
                }

                available = pluginInstance != null && themeData != null && box != null;
                if (!available)
                    DvergrRedux.Log.LogWarning("Jatify UI was found but its layout has changed; keeping the normal look.");
            }
            catch (Exception e)
            {
                available = false;
                DvergrRedux.Log.LogWarning("Couldn't hook into Jatify UI, keeping the normal look: " + e.Message);
            }
        }

        private static object Theme()
        {
            // Reads the plugin's static Instance field; null until that field has been set.
            object instance = pluginInstance != null ? pluginInstance.GetValue(null) : null;
            if (instance == null) return null;
            return themeData.GetValue(instance, null);
        }

        internal static Color Colour(string name, Color fallback)
        {
            object t = Theme();
            // Theme colours are looked up by field name, such as "accent" or "line2"; a missing
            // field or a non-string value yields null and so the fallback.
            string hex = t != null ? AccessTools.Field(t.GetType(), name)?.GetValue(t) as string : null;
            if (string.IsNullOrEmpty(hex)) return fallback;
            // Adds the hash sign HTML parsing needs, so a stored 22d67d becomes #22d67d; an
            // unparseable string also gives the fallback.
            return ColorUtility.TryParseHtmlString(hex.StartsWith("#") ? hex : "#" + hex, out Color c) ? c : fallback;
        }

        private static float Radius()
        {
            object t = Theme();
            object r = t != null ? AccessTools.Field(t.GetType(), "radius")?.GetValue(t) : null;
            // Only a boxed float counts; a missing field or any other type gives DefaultRadius.
            return r is float f ? f : DefaultRadius;
        }

        private static TMP_FontAsset Font(FieldInfo field)
        {
            // Any exception or non-font value gives null, and callers then keep the existing font.
            try { return field != null ? field.GetValue(null) as TMP_FontAsset : null; }
            catch (Exception) { return null; }
        }

        private static TMP_FontAsset TitleFont()
        {
            // Norse is a static property rather than a field, read with the same null-on-failure
            // rule.
            try { return fontNorse != null ? fontNorse.GetValue(null, null) as TMP_FontAsset : null; }
            catch (Exception) { return null; }
        }

        // Jatify's own card shape: an outline with a fill, stretched over the parent.
        private static bool Card(Transform parent, Color fill, Color line, float radius, out Image lineImage, out Image fillImage)
        {
            lineImage = null; fillImage = null;
            // The result is read through Item1 for the outline and Item2 for the fill, as on a
            // value tuple.
            object result = box.Invoke(null, new object[] { parent, Marker, fill, line, radius });
            if (result == null) return false;
            lineImage = AccessTools.Field(result.GetType(), "Item1")?.GetValue(result) as Image;
            fillImage = AccessTools.Field(result.GetType(), "Item2")?.GetValue(result) as Image;
            // Without an outline there is nothing to lay out; a missing fill alone is tolerated
            // here.
            if (lineImage == null) return false;

            RectTransform card = lineImage.rectTransform;
            // Stretch the outline over the whole parent with zero offsets, whatever anchors Box
            // gave it.
            card.anchorMin = Vector2.zero;
            card.anchorMax = Vector2.one;
            card.pivot = Anchor.Centre;
            card.offsetMin = Vector2.zero;
            card.offsetMax = Vector2.zero;
            card.localScale = Vector3.one;
            // First sibling so the card draws behind the parent's existing children.
            card.SetAsFirstSibling();
            // Cards ignore raycasts so clicks still reach the original image or button.
            lineImage.raycastTarget = false;
            if (fillImage != null) fillImage.raycastTarget = false;
            return true;
        }

        // Replaces a muted colour with the theme's, keeping its alpha. A colour
        // saturated and bright enough to be deliberate keeps its hue.
        private static Color Recolor(Color current, Color theme)
        {
            // Example: grey (0.5, 0.5, 0.5, 0.8) has saturation 0, so it becomes the theme colour
            // at alpha 0.8; red (1, 0.2, 0.2) has saturation 0.8 and value 1, so it is kept.
            Color.RGBToHSV(current, out float _, out float s, out float v);
            if (s > VividSaturation && v > VividBrightness) return current;
            theme.a = current.a;
            return theme;
        }

        private static bool Mark(UnityEngine.Object target)
        {
            // Pruning uses Unity's null check, so only destroyed objects are dropped; live ones
            // stay tracked and are never styled again.
            if (styled.Count > MostTrackedStyles)
                styled.RemoveWhere(o => o == null);
            // False when the object was already marked, which every caller treats as a reason to
            // skip it.
            return styled.Add(target);
        }

        private static bool IsOurs(Transform transform)
        {
            // Checks the transform itself and every ancestor, so anything inside a card counts as
            // ours.
            for (Transform t = transform; t != null; t = t.parent)
                if (t.name == Marker) return true;
            return false;
        }

        private static bool IsBackground(string name)
        {
            string lower = name.ToLowerInvariant();
            // Case-insensitive substring match on the name; "bg" counts only as a suffix, so
            // "ItemBg" matches but "bgm" doesn't.
            return lower.Contains("bkg") || lower.Contains("background") || lower.Contains("darken")
                || lower.Contains("frame") || lower.EndsWith("bg") || lower.Contains("panel") || lower.Contains("list");
        }

        internal static void Skin(GameObject root, RectTransform outer = null)
        {
            // Returns quietly when Jatify is unavailable, leaving the original look.
            if (root == null || !Available) return;
            try
            {
                Color text = Colour("text", Color.white);

                foreach (Image image in root.GetComponentsInChildren<Image>(true))
                {
                    // IsOurs is tested before Mark, so card images never enter the set; every
                    // other image is marked even if no branch below changes it, so later passes
                    // skip it.
                    if (image == null || IsOurs(image.transform) || !Mark(image)) continue;
                    Button button = image.GetComponent<Button>();
                    // Only the image a button actually tints is styled as a button; other images
                    // on that object fall through to the checks below.
                    if (button != null && button.targetGraphic == image) { StyleButton(button, image); continue; }

                    // The root's own image, or the image on the caller's outer rect, becomes the
                    // outer panel with knots.
                    if (image.gameObject == root || (outer != null && image.rectTransform == outer))
                    {
                        StylePanel(image, true);
                        continue;
                    }

                    string name = image.name.ToLowerInvariant();
                    if (name.Contains("selected"))
                    {
                        // Selection highlights take the soft accent, keeping their current colour
                        // if the theme lacks it.
                        image.color = Colour("accentSoft", image.color);
                    }
                    else if (IsBackground(image.name) && image.GetComponentInParent<Button>() == null)
                    {
                        // Background-named images become inner panels only when no Button sits on
                        // them or above them.
                        StylePanel(image, false);
                    }
                }

                TMP_FontAsset medium = Font(fontMedium);
                TMP_FontAsset bold = Font(fontBold);
                TMP_FontAsset title = TitleFont();

                TMP_Text heading = null;
                foreach (TMP_Text tmp in root.GetComponentsInChildren<TMP_Text>(true))
                {
                    if (!Mark(tmp)) continue;
                    // A text counts as button text only when that Button lies inside root;
                    // IsChildOf also accepts root itself.
                    bool onButton = tmp.GetComponentInParent<Button>() is Button b && b.transform.IsChildOf(root.transform);
                    if (onButton)
                    {
                        if (bold != null) tmp.font = bold;
                        tmp.color = text;
                    }
                    else
                    {
                        if (medium != null) tmp.font = medium;
                        tmp.color = Recolor(tmp.color, text);
                        // The heading is the largest non-button text marked in this pass; on ties
                        // the first one found wins.
                        if (heading == null || tmp.fontSize > heading.fontSize) heading = tmp;
                    }
                }

                // The heading gets the Norse title font and the plain text colour, even if its
                // colour was vivid.
                if (heading != null)
                {
                    if (title != null) heading.font = title;
                    heading.color = text;
                }

                // Legacy Text gets no font swap; under any Button it takes the text colour
                // outright, elsewhere it goes through Recolor.
                foreach (Text legacy in root.GetComponentsInChildren<Text>(true))
                    if (Mark(legacy))
                        legacy.color = legacy.GetComponentInParent<Button>() != null ? text : Recolor(legacy.color, text);
            }
            catch (Exception e) { Warn(e); }
        }

        private static void Warn(Exception e)
        {
            if (warned) return;
            warned = true;
            DvergrRedux.Log.LogWarning("Jatify styling failed: " + e);
        }

        // One list row, restyled in place -- same jobs as Skin, minus the knots.
        internal static void SkinRow(GameObject row)
        {
            if (row == null || !Available) return;
            try
            {
                // Find with a bare name checks direct children only, so a row that already has a
                // card is not wrapped again.
                Transform existing = row.transform.Find(Marker);
                Image rowImage = row.GetComponent<Image>();
                if (existing == null)
                {
                    // A row without its own image is carded every time this branch runs; a row
                    // with one is carded only on the pass that first marks it.
                    if (rowImage == null || Mark(rowImage))
                    {
                        if (rowImage != null)
                        {
                            // The row image turns invisible but still receives raycasts, so the
                            // row stays clickable.
                            rowImage.color = Color.clear;
                            rowImage.raycastTarget = true;
                        }

                        if (Card(row.transform, Colour("raised", Color.gray), Colour("line2", Color.white), CardRadius, out Image line, out Image fill))
                        {
                            RectTransform fillRect = fill.rectTransform;
                            // Insetting the fill 2 units top and bottom lets the outline show as
                            // thin edges above and below.
                            fillRect.offsetMin = new Vector2(0f, CardInset);
                            fillRect.offsetMax = new Vector2(0f, -CardInset);
                            // With no row image, the fill becomes the click target instead.
                            if (rowImage == null) fill.raycastTarget = true;

                            Button button = row.GetComponent<Button>();
                            if (button != null && line != null)
                            {
                                // The button now tints the outline instead of the hidden row
                                // image.
                                button.targetGraphic = line;
                                button.transition = Selectable.Transition.ColorTint;
                                ColorBlock colours = button.colors;
                                colours.normalColor = RowNormalTint;
                                colours.highlightedColor = Color.white;
                                colours.selectedColor = Color.white;
                                colours.pressedColor = RowPressedTint;
                                colours.disabledColor = RowDisabledTint;
                                button.colors = colours;
                            }
                        }
                    }
                }

                // Keep the row's own text colour animator from overriding the theme.
                QuietTextColour(row);

                foreach (Image image in row.GetComponentsInChildren<Image>(true))
                {
                    // The row image was handled above; cards and already-marked images are
                    // skipped.
                    if (image == rowImage || IsOurs(image.transform) || !Mark(image)) continue;
                    string name = image.name.ToLowerInvariant();
                    if (name.Contains("selected"))
                    {
                        // A selection marker hides its own colour and gets an accent-outlined card
                        // with the same inset.
                        image.color = Color.clear;
                        if (Card(image.transform, Colour("accentSoft", AccentSoftFallback), Colour("accent", AccentFallback), CardRadius, out Image line, out Image fill))
                        {
                            fill.rectTransform.offsetMin = new Vector2(0f, CardInset);
                            fill.rectTransform.offsetMax = new Vector2(0f, -CardInset);
                        }
                    }
                    else if (IsBackground(image.name) && image.transform.parent == row.transform)
                    {
                        // Only backgrounds that are direct children of the row are hidden; deeper
                        // ones keep their colour.
                        image.color = Color.clear;
                    }
                }

                Color text = Colour("text", Color.white);
                TMP_FontAsset medium = Font(fontMedium);
                foreach (TMP_Text tmp in row.GetComponentsInChildren<TMP_Text>(true))
                {
                    if (!Mark(tmp)) continue;
                    if (medium != null) tmp.font = medium;
                    tmp.fontStyle &= ~FontStyles.Bold; // rows use the medium weight, not bold
                    tmp.color = Recolor(tmp.color, text);
                }
                foreach (Text legacy in row.GetComponentsInChildren<Text>(true))
                    if (Mark(legacy))
                        legacy.color = Recolor(legacy.color, text);
            }
            catch (Exception e) { Warn(e); }
        }

        // Disables any ButtonTextColor component under the target so it can't
        // override the themed text colour.
        private static void QuietTextColour(GameObject target)
        {
            foreach (Component component in target.GetComponentsInChildren<Component>(true))
            {
                // Matches by type name alone, inactive children included, so any Behaviour named
                // ButtonTextColor is switched off.
                if (component is Behaviour b && component.GetType().Name == "ButtonTextColor")
                    b.enabled = false;
            }
        }

        // A panel becomes a card in the theme's colours; the outer one also
        // gets Jatify's corner knots.
        private static void StylePanel(Image image, bool outer)
        {
            // The original image is cleared so only the card shows.
            image.color = Color.clear;
            Color fill = Colour(outer ? "glass" : "raised2", outer ? GlassFallback : RaisedFallback);
            Color line = Colour(outer ? "glassLine" : "line2", outer ? GlassLineFallback : LineFallback);
            // Outer panels use the theme radius and inner ones CardRadius; if no card is built,
            // the panel is left cleared.
            if (!Card(image.transform, fill, line, outer ? Radius() : CardRadius, out Image rim, out Image fillImage))
                return;

            if (outer && corners != null && fillImage != null)
            {
                // A failure in Corners is swallowed, so the card itself survives.
                try { corners.Invoke(null, new object[] { rim, fillImage, CornerKnotSize, Colour("accent", Color.green), null }); }
                catch (Exception) { }
            }
        }

        // An action button becomes an accent-coloured card whose fill takes the
        // press tints.
        private static void StyleButton(Button button, Image image)
        {
            image.color = Color.clear;
            Color accent = Colour("accent", AccentFallback);
            // Accent serves as both fill and outline, so the button reads as one solid shape.
            if (!Card(image.transform, accent, accent, CardRadius, out Image rim, out Image fill) || fill == null)
                return;

            // ColorTint multiplies the fill by these tints: normal 0.9 dims the accent slightly,
            // and highlighted white shows it in full.
            button.targetGraphic = fill;
            button.transition = Selectable.Transition.ColorTint;
            QuietTextColour(button.gameObject);
            ColorBlock colours = button.colors;
            colours.normalColor = ButtonNormalTint;
            colours.highlightedColor = Color.white;
            colours.selectedColor = ButtonNormalTint;
            colours.pressedColor = ButtonPressedTint;
            colours.disabledColor = ButtonDisabledTint;
            button.colors = colours;
        }
    }
}
