// The host's part: the Home scene (the menu and its network objects), the Loading scene and the LoadingOverlay prefab.
using UnityEngine;
using UnityEngine.UIElements;
using UnityEngine.Video;

namespace Player
{
    public static partial class Scenes
    {
        private static void BuildHome()
        {
            BuildNetworkManager();
            // The party service lives from the menu on, so a party can form before a queue.
            PartyService.EnsureExists();

            // The menu: HomeUI on a PanelRenderer showing Home.uxml, with a child per screen and popup named as the
            // document's elements, and the row, card, seat and tier templates the screens stamp.
            var menu = Make("HomeUI");
            menu.AddComponent<PanelRenderer>().visualTreeAsset = VisualTreeAsset.Load("Home");
            menu.AddComponent<HomeUI>().Set("menuVideo", BuildMenuVideo());
            // The customizer over the menu's own stage: Back and Save Look return to the home screen, not a scene.
            BuildHomeCustomizer(menu);
            Part<SignInScreen>(menu, "SignIn").Set("showsTopBar", false);
            Part<StartGameScreen>(menu, "StartGame");
            Part<ModeSelectionScreen>(menu, "ModeSelection");
            Part<MapsScreen>(menu, "Maps");
            Part<SearchingScreen>(menu, "Searching").Set("seatTemplate", VisualTreeAsset.Load("Seat"));
            Part<MatchStartScreen>(menu, "MatchStart").Set("seatTemplate", VisualTreeAsset.Load("Seat"));
            Part<ProfileScreen>(menu, "Profile").Set("matchCardTemplate", VisualTreeAsset.Load("MatchCard"));
            Part<MatchHistoryScreen>(menu, "MatchHistory").Set("rowTemplate", VisualTreeAsset.Load("MatchHistoryRow"));
            Part<SeasonPassScreen>(menu, "SeasonPass").Set("tierTemplate", VisualTreeAsset.Load("SeasonTier"));
            Part<SettingScreen>(menu, "Setting");
            Part<ShopScreen>(menu, "Shop").Set("cardTemplate", VisualTreeAsset.Load("ShopCard"));
            Part<CoinStoreScreen>(menu, "CoinStore").Set("cardTemplate", VisualTreeAsset.Load("CurrencyCard"));
            Part<JewelStoreScreen>(menu, "JewelStore").Set("cardTemplate", VisualTreeAsset.Load("CurrencyCard"));
            Part<FriendsScreen>(menu, "Friends").Set("rowTemplate", VisualTreeAsset.Load("FriendRow"));
            Part<LeaderboardScreen>(menu, "Leaderboard").Set("rowTemplate", VisualTreeAsset.Load("LeaderboardRow"));
            Part<MessagePopup>(menu, "Message");
            Part<EmailLoginPopup>(menu, "EmailLogin");
            Part<EditRunnerPopup>(menu, "EditRunner");
            Part<QuitAndStopPopup>(menu, "QuitAndStop");

            // The winnings a return from a match brings, toasted on a canvas of its own over the menu.
            var toastCanvas = Ui("WinningsCanvas", null, typeof(Canvas));
            var toast = Ui("Toast", toastCanvas.transform, typeof(CanvasGroup));
            toastCanvas.AddComponent<WinningsToast>().Set("root", toast).Set("amountText", Text("Amount", toast.transform))
                .Set("fadeGroup", toast.GetComponent<CanvasGroup>());
        }

        /// <summary>The menu's looping film, played out of StreamingAssets into the texture behind the menu; its sound follows the music volume.</summary>
        private static RenderTexture BuildMenuVideo()
        {
            var film = new RenderTexture(1920, 1080, 0) { name = "MenuVideo" };
            var go = Make("MenuVideo");
            var video = go.AddComponent<VideoPlayer>();
            video.renderMode = VideoRenderMode.RenderTexture;
            video.targetTexture = film;
            video.audioOutputMode = VideoAudioOutputMode.Direct;
            video.isLooping = true;
            go.AddComponent<VidSequencePlayer>().Set("videoFileNames", new[] { "MenuLoop.mp4" }).Set("videoPlayer", video);
            return film;
        }

        /// <summary>The interstitial scene a scene load passes through: it holds nothing.</summary>
        private static void BuildLoading()
        {
        }

        private static void BuildLoadingOverlay(GameObject root)
        {
            root.AddComponent<PanelRenderer>().visualTreeAsset = VisualTreeAsset.Load("LoadingOverlay");
            root.AddComponent<LoadingOverlay>();
        }

        private static T Part<T>(GameObject parent, string name) where T : Component => Make(name, parent.transform).AddComponent<T>();
    }
}
