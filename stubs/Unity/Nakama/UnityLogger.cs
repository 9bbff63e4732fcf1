// Stand-in for nakama-unity's UnityLogger: Nakama's log lines go to UnityEngine.Debug.
namespace Nakama
{
    public sealed class UnityLogger : ILogger
    {
        public void DebugFormat(string format, params object[] args) => UnityEngine.Debug.LogFormat(format, args);
        public void ErrorFormat(string format, params object[] args) => UnityEngine.Debug.LogErrorFormat(format, args);
        public void InfoFormat(string format, params object[] args) => UnityEngine.Debug.LogFormat(format, args);
        public void WarnFormat(string format, params object[] args) => UnityEngine.Debug.LogWarningFormat(format, args);
    }
}
