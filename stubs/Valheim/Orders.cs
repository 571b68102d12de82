// Stand-in for Valheim's aim (look, hovered creature), attack buttons, and audio manager; and their content.
using UnityEngine;
using UnityEngine.Audio;

public partial class Character
{
    private Vector3 m_lookDir = Vector3.forward;
    public void SetLookDir(Vector3 dir) { m_lookDir = dir.normalized; }
    public Vector3 GetLookDir() { return m_lookDir; }
    public Vector3 GetEyePoint() { return transform.position + Vector3.up * 1.6f; }
}

public partial class Player
{
    public Character m_hoveringCreature;
    public Character GetHoverCreature() { return m_hoveringCreature; }
}

// The mouse buttons while no screen takes the input: left the attack, right the secondary attack.
public partial class PlayerController : MonoBehaviour
{
    private void Update()
    {
        Player player = GetComponent<Player>();
        if (player != Player.m_localPlayer || InventoryGui.IsVisible()) return;
        if (Input.GetKeyDown(KeyCode.Mouse0)) player.StartAttack(null, false);
        if (Input.GetKeyDown(KeyCode.Mouse1)) player.StartAttack(null, true);
    }
}

public partial class AudioMan : MonoBehaviour
{
    public static AudioMan instance;
    public AudioMixer m_masterMixer;
    private void Awake() { instance = this; }
}

public static partial class Content
{
    internal static void Orders()
    {
        ZNetScene.instance.GetPrefab("Player").AddComponent<PlayerController>();
        Host.Main.AddComponent<AudioMan>().m_masterMixer = new AudioMixer("Master", "Master/SFX", "Master/Music", "Master/Ambient", "Master/GUI");
    }
}
