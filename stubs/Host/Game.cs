// Stand-in for the game's own classes that the plug-in reads, with Unity.Netcode's owner flags
// and Dissonance's voice chat. Plain fields; the host (the example) sets them.
using System.Collections.Generic;
using System.Linq;
using System.Runtime.CompilerServices;
using Dissonance;
using TMPro;
using Unity.Netcode;
using UnityEngine;
using UnityEngine.UI;

namespace Unity.Netcode
{
    public class NetworkBehaviour : MonoBehaviour
    {
        /// <summary>
        /// IsOwner and IsServer are plain settable flags here; in Unity.Netcode both are read-only
        /// and follow the network object's ownership and the running manager's role.
        /// </summary>
        public bool IsOwner { get; set; }
        public bool IsServer { get; set; }
    }
}

namespace Dissonance
{
    public class VoicePlayerState
    {
        public string Name;
        public bool IsSpeaking { get; set; }
    }

    public class DissonanceComms : MonoBehaviour
    {
        public readonly List<VoicePlayerState> Players = new List<VoicePlayerState>();
        public string LocalPlayerName { get; set; }
        public bool IsMuted { get; set; }
        public VoicePlayerState FindPlayer(string playerId) => Players.FirstOrDefault(p => p.Name == playerId);
    }
}

namespace GameNetcodeStuff
{
    public class PlayerControllerB : NetworkBehaviour
    {
        // Stamina spent and regained a second, so the meter has a change to measure.
        private const float SprintDrain = 0.1f, Regain = 0.05f;

        public int health = 100;
        public float sprintMeter = 1f;
        public bool isSprinting;
        public float carryWeight = 1f;
        public bool isPlayerDead;
        public bool isPlayerControlled;
        public bool isHostPlayerObject;

        [MethodImpl(MethodImplOptions.NoInlining)]
        private void LateUpdate()
        {
            float change = (isSprinting ? -SprintDrain : Regain) * Time.deltaTime;
            sprintMeter = Mathf.Clamp01(sprintMeter + change);
        }
    }
}

public class HUDManager : NetworkBehaviour
{
    public static HUDManager Instance;
    public GameObject HUDContainer;
    public Image itemOnlySlotIcon;
    public Image itemOnlySlotIconFrame;
    public TextMeshProUGUI utilitySlotKeyText;
    public Image PTTIcon;
    public TextMeshProUGUI[] controlTipLines;

    private void Awake() => Instance = this;

    [MethodImpl(MethodImplOptions.NoInlining)]
    private void Start() { }
}

public class GameNetworkManager : MonoBehaviour
{
    public static GameNetworkManager Instance;
    public GameNetcodeStuff.PlayerControllerB localPlayerController;
    private void Awake() => Instance = this;
}

public class StartOfRound : NetworkBehaviour
{
    public static StartOfRound Instance;
    public DissonanceComms voiceChatModule;
    private void Awake() => Instance = this;
}

public class IngamePlayerSettings : MonoBehaviour
{
    public class Settings
    {
        public bool micEnabled = true;
        public bool pushToTalk;
    }

    public static IngamePlayerSettings Instance;
    public Settings settings = new Settings();
    private void Awake() => Instance = this;
}
