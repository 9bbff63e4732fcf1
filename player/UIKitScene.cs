// The host's part: the scene "UIKit", the uGUI kit's preview scene that UIKitPreview speaks of: three screens and the
// loading interstitial under the screen router, a popup under the popup router, nav links on press buttons, the kit's
// tweens, and UIKitPreview on an always-active object (the bracket keys flip its pages).
using UnityEngine;
using UnityEngine.Events;
using UnityEngine.UI;

namespace Player
{
    public static partial class Scenes
    {
        private static void BuildUIKit()
        {
            var canvas = UGuiCanvas("UIKit");
            var router = canvas.gameObject.AddComponent<UIScreenRouter>();
            var popups = canvas.gameObject.AddComponent<UIPopupRouter>();
            // The screens in a group of their own, under the popup and the blocker: the router reorders the screens only.
            var screens = Ui("Screens", canvas).transform;
            UIScreen Screen(string name)
            {
                var screen = Ui(name, screens, typeof(CanvasGroup)).AddComponent<UIScreen>();
                Text("Title", screen.transform, name);
                screen.gameObject.SetActive(false);
                return screen;
            }
            UIScreen home = Screen("Home"), shop = Screen("Shop"), profile = Screen("Profile"), loading = Screen("Loading");

            // Home: links to the other screens and the popup; cards that drop in one after another, a spinner, a filling bar.
            Link("ToShop", home, UINavLink.Kind.Screen, "Shop");
            Link("ToProfile", home, UINavLink.Kind.ScreenViaLoading, "Profile");
            Link("OpenSettings", home, UINavLink.Kind.Popup, "Settings");
            var cards = Ui("Cards", home.transform).AddComponent<UITweenStagger>().Set("perChildDelay", 0.08f);
            for (int i = 1; i <= 3; i++)
            {
                var card = Spot(Ui("Card" + i, cards.transform, typeof(CanvasGroup)));
                Text("Label", card.transform, "Card " + i);
                foreach (var tween in new UITweenBase[] { card.AddComponent<UIMoveTween>(), card.AddComponent<UIFadeTween>(), card.AddComponent<UIScaleTween>() })
                    tween.Set("playOnEnable", false);   // the stagger plays them
            }
            Spot(Ui("Spinner", home.transform)).AddComponent<UILoopRotate>().Set("duration", 1.2f);
            var bar = Spot(Ui("Progress", home.transform, typeof(Image))).GetComponent<Image>();
            bar.type = Image.Type.Filled;
            bar.fillAmount = 0f;
            bar.raycastTarget = false;
            bar.gameObject.AddComponent<UIFillTween>().Set("mode", UITweenMode.ToTarget).Set("targetFill", 0.75f);

            shop.Set("closeButton", Press("ShopBack", shop.transform));

            // Profile: the Details toggle slides a drawer in (out when off) and pops a badge up.
            Link("ProfileBack", profile, UINavLink.Kind.Back, null);
            var drawer = Spot(Ui("Drawer", profile.transform));
            Text("Label", drawer.transform, "Details");
            var rect = (RectTransform)drawer.transform;
            var slide = drawer.AddComponent<TweenAnchorPositioning>().Set("rectTransform", rect)
                .Set("maxPos", (Vector3)rect.anchoredPosition).Set("minPos", (Vector3)(rect.anchoredPosition - new Vector2(1200f, 0f)));
            rect.anchoredPosition -= new Vector2(1200f, 0f);
            var badge = Spot(Ui("Badge", profile.transform));
            Text("Label", badge.transform, "NEW");
            badge.AddComponent<TweenScaling>().Set("scaleUpOnEnable", true);
            badge.SetActive(false);
            UnityEvent on = new UnityEvent(), off = new UnityEvent();
            on.AddListener(slide.PositionIn);
            off.AddListener(slide.PositionOut);
            var details = Toggle("Details", profile.transform);
            details.gameObject.AddComponent<ToggleCallbackScript>().Set("toggle", details).Set("onToggleOn", on).Set("onToggleOff", off)
                .Set("toggleGameObjects", new[] { badge });

            var fill = Ui("LoadingFill", loading.transform, typeof(Image)).GetComponent<Image>();
            fill.type = Image.Type.Filled;
            fill.raycastTarget = false;

            // The popup: a dim over the whole screen (a tap on it closes), the dialog that pops, and Done.
            var settings = Stretch(Ui("Settings", canvas)).AddComponent<UIPopup>();
            var dim = Stretch(Ui("Dim", settings.transform, typeof(Image))).GetComponent<Image>();
            dim.color = new Color(0f, 0f, 0f, 0.6f);
            var dialog = Spot(Ui("Dialog", settings.transform));
            Text("Label", dialog.transform, "Settings");
            Link("SettingsDone", settings, UINavLink.Kind.ClosePopup, null);
            settings.Set("panel", dialog.transform).Set("overlay", dim);
            settings.gameObject.SetActive(false);

            var blocker = Stretch(Ui("Blocker", canvas, typeof(Image)));
            router.Set("screens", new[] { home, shop, profile }).Set("popups", popups).Set("blocker", blocker)
                .Set("loadingScreen", loading).Set("loadingFill", fill);
            popups.Set("popups", new[] { settings });
            Make("KitPreview").AddComponent<UIKitPreview>().Set("router", router).Set("popups", popups).Set("label", Text("Page", canvas))
                .Set("screens", new[] { home.gameObject, shop.gameObject, profile.gameObject, settings.gameObject });
        }

        /// <summary>A kit press button at a spot of its own.</summary>
        private static UIPressButton Press(string name, Transform parent) =>
            Spot(Ui(name, parent, typeof(Image), typeof(UIPressButton))).GetComponent<UIPressButton>();

        private static void Link(string name, Component parent, UINavLink.Kind kind, string target) =>
            Press(name, parent.transform).gameObject.AddComponent<UINavLink>().Set("kind", kind).Set("target", target);

        /// <summary>Spreads <paramref name="go"/> over its parent's rect.</summary>
        private static GameObject Stretch(GameObject go)
        {
            var rect = (RectTransform)go.transform;
            rect.anchorMin = Vector2.zero;
            rect.anchorMax = Vector2.one;
            rect.sizeDelta = rect.anchoredPosition = Vector2.zero;
            return go;
        }
    }
}
