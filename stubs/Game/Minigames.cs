// Stand-in for the game's lock minigames: fuses, basic and advanced lockpicking, and the mechanical safe dial.
using System.Collections.Generic;
using TMPro;
using UnityEngine;

public class Fuse : MonoBehaviour
{
    public bool isTakenOff;
}

public class FuseMinigame : MonoBehaviour
{
    public List<Fuse> fuses = new List<Fuse>();
    public int currentFuseIndex;
    public Camera mainCam;
    public FPP_Player player;

    // Puts the device's fuse box in front of the camera, all fuses in, the first one current.
    public void BeginMinigame(FPP_Player player, GameObject device)
    {
        this.player = player;
        currentFuseIndex = 0;
        for (int i = 0; i < fuses.Count; i++)
        {
            fuses[i].isTakenOff = false;
            fuses[i].transform.position = mainCam.transform.TransformPoint(new Vector3((i - (fuses.Count - 1) / 2f) * 0.08f, 0f, 0.5f));
        }
        Debug.Log("Fuse minigame on " + device.name + ": " + fuses.Count + " fuses.");
    }
}

public class Lockpick : MonoBehaviour
{
    public float rotY;
}

public class BasicLockpickMinigame : MonoBehaviour
{
    public bool minigameActive;
    public Lockpick lockpick;
    public float unlockAngle;
    public Camera mainCam;

    public void BeginMinigame(FPP_Player player)
    {
        unlockAngle = Random.Range(-90f, 90f);
        lockpick.rotY = 0f;
        minigameActive = true;
    }
}

public class AdvancedPin : MonoBehaviour
{
    public bool isActive, isUnlocked;
    public Transform spring;
    public float springScaleToStartShake = 0.78f, springScaleToBreak = 0.64f, fiddleAmount;
    private float scaleYOri;

    private void Start() => ResetPin(isActive);

    public void ResetPin(bool active)
    {
        if (scaleYOri <= 0f) scaleYOri = spring.localScale.y;
        var scale = spring.localScale;
        spring.localScale = new Vector3(scale.x, scaleYOri, scale.z);
        isActive = active;
        isUnlocked = false;
        fiddleAmount = Random.Range(0.1f, 0.3f);
    }
}

public class AdvancedLockpickMinigame : MonoBehaviour
{
    public List<AdvancedPin> pins = new List<AdvancedPin>();
    public int pinIndex;
    public Camera mainCam;

    public void BeginMinigame(FPP_Player player)
    {
        pinIndex = 0;
        for (int i = 0; i < pins.Count; i++) pins[i].ResetPin(i == 0);
    }
}

public class Safe : MonoBehaviour
{
    public List<int> values = new List<int>();

    private void Awake()
    {
        while (values.Count < 3) values.Add(Random.Range(0, 100));
    }
}

public class SafeMinigame : MonoBehaviour
{
    private bool resetting, won;
    private FPP_Player player;
    private Safe assignedSafe;
    public TextMeshProUGUI numberTxt;
    public float currentNumber;
    public int currentValueIndex;
    public bool usingStetho;
    public AudioSource audioSource;
    public AudioClip clickSound;

    public void BeginMinigame(FPP_Player player, Safe safe)
    {
        this.player = player;
        assignedSafe = safe;
        currentNumber = 0f;
        currentValueIndex = 0;
        resetting = won = false;
    }

    // Shows the dial; after the safe opens, spins it back to 0.
    public void Update()
    {
        if (resetting && (currentNumber = Mathf.MoveTowards(currentNumber, 0f, 1f)) == 0f) resetting = false;
        if (numberTxt) numberTxt.text = ((int)currentNumber).ToString();
    }

    // Turns the dial by steps (negative: the other way), clicks, and takes the digit it stops on.
    public void Turn(int steps)
    {
        if (!assignedSafe || won || resetting) return;
        currentNumber = (((int)currentNumber + steps) % 100 + 100) % 100;
        audioSource.pitch = 1f;
        audioSource.PlayOneShot(clickSound, usingStetho ? 0.3f : 0.15f);
        if ((int)currentNumber != assignedSafe.values[currentValueIndex]) return;
        if (++currentValueIndex < assignedSafe.values.Count) return;
        won = resetting = true;
        Debug.Log("The safe is open.");
    }
}
