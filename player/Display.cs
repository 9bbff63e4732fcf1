// The host's display: the texts of the shown screen and popup of each UI host, else of every live panel; in an online
// match, where each runner is.
using System.Linq;
using System.Text;
using UnityEngine;
using UnityEngine.SceneManagement;
using UnityEngine.UIElements;

namespace Player
{
    public static class Display
    {
        public static string Show()
        {
            var sb = new StringBuilder();
            sb.Append("[scene ").Append(SceneManager.GetActiveScene().name).Append(']').AppendLine();
            var hosts = Object.FindObjectsByType<MonoBehaviour>(FindObjectsSortMode.None).OfType<IUITKHost>().ToArray();
            foreach (var host in hosts)
            {
                var screen = host.Router?.Current;
                if (screen != null) Append(sb, "screen " + screen.ScreenName, screen.Root);
                var popup = host.Popups?.Current;
                if (popup != null) Append(sb, "popup " + popup.PopupName, popup.Root);
            }
            if (hosts.Length == 0)
                foreach (var root in UIToolkitHost.Roots) Append(sb, "panel", root);
            foreach (var runner in Mirror.NetworkClient.spawned.Values.Where(i => i != null && i.GetComponent<PlayerController>() != null))
                sb.Append($"[runner {runner.name}{(runner.isLocalPlayer ? " (you)" : "")}] at {runner.transform.position}").AppendLine();
            return sb.ToString().TrimEnd();
        }

        private static void Append(StringBuilder sb, string title, VisualElement root)
        {
            if (root == null || !UIToolkitHost.IsShown(root)) return;
            sb.Append('[').Append(title).Append(']').AppendLine();
            foreach (var line in UIToolkitHost.Texts(root)) sb.Append("  ").Append(line).AppendLine();
        }
    }
}
