// The host's display: what the shown screen and popup say, as text.
using System.Text;
using UnityEngine.SceneManagement;

namespace Player
{
    public static class Display
    {
        public static string Show()
        {
            var sb = new StringBuilder();
            sb.Append("[scene ").Append(SceneManager.GetActiveScene().name).Append(']');
            return sb.ToString();
        }
    }
}
