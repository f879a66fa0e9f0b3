using BepInEx;
using BepInEx.Bootstrap;
using UnityEngine;
using UnityEngine.UI;

namespace DvergrRedux
{
	// Jatify's JatifyUI draws its own screens above vanilla canvases. Our UI goes on that same
	// overlay root and uses its own canvas sorting to stay in front.
	internal static class JatifyCompat
	{
		// Jatify's plugin GUID.
		internal const string Guid = "jatify.ui";

		// Sorting order for our overriding canvases.
		const int SortingOrder = 30600;

		static bool? loaded;
		static Transform jatifyRoot;

		internal static bool Loaded
		{
			get
			{
				if (!loaded.HasValue)
				{
					// The plugin lookup is done once and the result cached for the rest of the
					// session.
					loaded = Chainloader.PluginInfos.ContainsKey(Guid);
				}
				return loaded.Value;
			}
		}

		// The JatifyUI root, looked up again once the old one is gone.
		internal static Transform Host()
		{
			if (!Loaded)
			{
				return null;
			}
			// Unity's null check is also true for a destroyed object, so a destroyed root triggers
			// a fresh lookup.
			if (jatifyRoot == null)
			{
				// GameObject.Find only returns active objects, so an inactive JatifyUI root reads
				// as absent and is looked up again next call.
				GameObject jatifyRootObject = GameObject.Find("JatifyUI");
				jatifyRoot = jatifyRootObject != null ? jatifyRootObject.transform : null;
			}
			return jatifyRoot;
		}

		// Jatify's store window at JatifyUI/jatify-store/Window, only while it is shown.
		internal static RectTransform StoreWindow()
		{
			if (Host() == null)
			{
				return null;
			}

			Transform window = jatifyRoot != null ? jatifyRoot.Find("jatify-store/Window") : null;
			if (window == null || !window.gameObject.activeInHierarchy)
			{
				return null;
			}

			// A window that is not a RectTransform comes back as null.
			return window as RectTransform;
		}

		// Put one of our elements in front: an overriding Canvas gives it its own sorting order,
		// and a GraphicRaycaster keeps its buttons clickable.
		internal static void DrawOnTop(GameObject target)
		{
			// Inactive targets are skipped, so callers must activate the element first.
			if (!Loaded || target == null || !target.activeInHierarchy)
			{
				return;
			}

			Canvas canvas = target.GetComponent<Canvas>();
			if (canvas == null)
			{
				// Existing components are reused, so repeated calls add nothing new.
				canvas = target.AddComponent<Canvas>();
			}

			canvas.overrideSorting = true;
			canvas.sortingOrder = SortingOrder;

			if (target.GetComponent<GraphicRaycaster>() == null)
			{
				target.AddComponent<GraphicRaycaster>();
			}
		}
	}
}
