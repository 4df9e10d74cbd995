// Stand-in for the engine packages the game ships: Netcode for GameObjects (Unity.Netcode), TextMesh Pro (TMPro)
// and the Input System (UnityEngine.InputSystem). Only the members the plug-in and the host example call.
using System.Collections.Generic;
using UnityEngine;
using UnityEngine.InputSystem.Controls;

namespace Unity.Netcode
{
    public class NetworkManager : MonoBehaviour
    {
        public static NetworkManager Singleton { get; private set; }
        public bool IsServer { get; private set; }

        private void Awake() { Singleton = this; }

        /// <summary>
        /// Both methods only flip IsServer here and always return true; in Netcode they start a
        /// network session and can fail.
        /// </summary>
        public bool StartHost() { IsServer = true; return true; }
        public bool StartClient() { IsServer = false; return true; }
    }

    public class NetworkBehaviour : MonoBehaviour
    {
        public bool IsServer => NetworkManager.Singleton != null && NetworkManager.Singleton.IsServer;
        public NetworkObject NetworkObject => GetComponent<NetworkObject>();
    }

    public class NetworkObject : MonoBehaviour { }

    public struct NetworkObjectReference
    {
        private readonly NetworkObject _target;
        public NetworkObjectReference(NetworkObject target) { _target = target; }
        public static implicit operator NetworkObjectReference(NetworkObject target) => new NetworkObjectReference(target);

        public bool TryGet(out NetworkObject networkObject)
        {
            networkObject = _target;
            return networkObject != null;
        }
    }
}

namespace TMPro
{
    public class TMP_InputField : MonoBehaviour
    {
        public string text { get; set; } = "";
    }
}

namespace UnityEngine.InputSystem
{
    public enum Key { None, F1, F2, F3, F4, F5, F6, F7, F8, F9, F10, F11, F12 }

    public class Keyboard
    {
        public static Keyboard current { get; } = new Keyboard();
        internal HashSet<Key> down = new HashSet<Key>();

        public KeyControl this[Key key] => new KeyControl(down.Contains(key));
    }
}

namespace UnityEngine.InputSystem.Controls
{
    public class KeyControl
    {
        internal KeyControl(bool pressed) { wasPressedThisFrame = pressed; }
        public bool wasPressedThisFrame { get; }
    }
}
