// Stand-in for Unity's Vivox voice service (com.unity.services.vivox): login, the group channels this session is in and the
// microphone mute, kept in this process; no audio is carried.
using System;
using System.Collections.Generic;
using System.Threading.Tasks;

namespace Unity.Services.Vivox
{
    public enum ChatCapability { TextOnly, AudioOnly, TextAndAudio }

    public sealed class VivoxService
    {
        public static VivoxService Instance { get; } = new VivoxService();

        private readonly HashSet<string> _channels = new HashSet<string>();
        private bool _initialized;

        public bool IsLoggedIn { get; private set; }
        public bool IsInputDeviceMuted { get; private set; }

        public Task InitializeAsync()
        {
            _initialized = true;
            return Task.CompletedTask;
        }

        public Task LoginAsync()
        {
            if (!_initialized) throw new InvalidOperationException("Vivox: InitializeAsync must complete before LoginAsync.");
            IsLoggedIn = true;
            return Task.CompletedTask;
        }

        /// <summary>
        /// chatCapability is ignored here. In Unity's Vivox it decides whether the channel is
        /// joined for text, audio or both.
        /// </summary>
        public Task JoinGroupChannelAsync(string channelName, ChatCapability chatCapability)
        {
            if (!IsLoggedIn) throw new InvalidOperationException("Vivox: log in before joining a channel.");
            if (string.IsNullOrEmpty(channelName)) throw new ArgumentException("Vivox: a channel needs a name.", nameof(channelName));
            _channels.Add(channelName);
            return Task.CompletedTask;
        }

        public Task LeaveChannelAsync(string channelName)
        {
            if (!_channels.Remove(channelName ?? "")) throw new InvalidOperationException($"Vivox: not in channel '{channelName}'.");
            return Task.CompletedTask;
        }

        public void MuteInputDevice() => IsInputDeviceMuted = true;

        public void UnmuteInputDevice() => IsInputDeviceMuted = false;
    }
}
