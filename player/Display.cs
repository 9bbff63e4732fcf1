// The host's display: the texts of the shown screen, popup and top bar of each UI host (else of every live panel), and of
// every shown uGUI canvas; in an online match, where each runner is; each dressed avatar's facing and parts.
using System.Linq;
using System.Text;
using UnityEngine;
using UnityEngine.EventSystems;
using UnityEngine.SceneManagement;
using UnityEngine.UIElements;

namespace Player
{
    public static class Display
    {
        /// <summary>
        /// Builds one text block in a fixed order: the scene name, each UI host's screen and popup,
        /// the panel roots, the shown root canvases, the networked runners and then the avatars.
        /// The final TrimEnd removes the last newline.
        /// </summary>
        public static string Show()
        {
            var sb = new StringBuilder();
            sb.Append("[scene ").Append(SceneManager.GetActiveScene().name).Append(']').AppendLine();
            // Hosts are the MonoBehaviours that implement IUITKHost. This FindObjectsByType
            // overload skips inactive objects, so a disabled host prints nothing.
            var hosts = Object.FindObjectsByType<MonoBehaviour>(FindObjectsSortMode.None).OfType<IUITKHost>().ToArray();
            foreach (var host in hosts)
            {
                // A host whose Router or Popups is null prints no screen or popup, because the
                // null-conditional yields null and the if then skips it.
                var screen = host.Router?.Current;
                if (screen != null) Append(sb, "screen " + screen.ScreenName, screen.Root);
                var popup = host.Popups?.Current;
                if (popup != null) Append(sb, "popup " + popup.PopupName, popup.Root);
            }
            // With no host, each root is printed whole under "panel". With hosts, only the element
            // named TopBar is printed, because each host's screen and popup were already printed
            // above. Q gives null when there is no such element, and Append then skips it.
            foreach (var root in UIToolkitHost.Roots)
                if (hosts.Length == 0) Append(sb, "panel", root);
                else Append(sb, "top bar", root.Q("TopBar"));
            foreach (var canvas in Object.FindObjectsByType<Canvas>(FindObjectsSortMode.None))
            {
                // Only active root canvases are read. A canvas whose texts come back empty gets no
                // heading at all.
                if (!canvas.isActiveAndEnabled || !canvas.isRootCanvas) continue;
                var lines = UGuiHost.Texts(canvas.gameObject);
                if (lines.Count == 0) continue;
                sb.Append("[canvas ").Append(canvas.name).Append(']').AppendLine();
                foreach (var line in lines) sb.Append("  ").Append(line).AppendLine();
            }
            // Runners are the spawned network objects that are not null and carry a
            // PlayerController. The local player's runner is marked "(you)".
            foreach (var runner in Mirror.NetworkClient.spawned.Values.Where(i => i != null && i.GetComponent<PlayerController>() != null))
                sb.Append($"[runner {runner.name}{(runner.isLocalPlayer ? " (you)" : "")}] at {runner.transform.position}").AppendLine();
            foreach (var avatar in Object.FindObjectsByType<VelvoDor.Customization.AvatarApplier>(FindObjectsSortMode.None))
            {
                var mode = avatar.GetComponent<VelvoDor.Customization.AvatarCustomizerMode>();
                // The yaw is printed rounded to whole degrees. Each skinned mesh is named by its
                // shared material, else by its mesh; if it has neither, the entry is empty.
                sb.Append($"[avatar {avatar.name}{(mode != null && mode.IsActive ? " (customizing)" : "")}] facing {avatar.transform.eulerAngles.y:0}: ")
                    .AppendJoin(", ", avatar.GetComponentsInChildren<SkinnedMeshRenderer>().Select(r => r.sharedMaterial?.name ?? r.sharedMesh?.name)).AppendLine();
            }
            return sb.ToString().TrimEnd();
        }

        private static void Append(StringBuilder sb, string title, VisualElement root)
        {
            // A missing root, or one that IsShown reports hidden, adds no heading.
            if (root == null || !UIToolkitHost.IsShown(root)) return;
            sb.Append('[').Append(title).Append(']').AppendLine();
            foreach (var line in UIToolkitHost.Texts(root)) sb.Append("  ").Append(line).AppendLine();
        }
    }
}
