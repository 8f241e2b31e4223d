// Stand-in for the game's own classes, which can't be had here: the fields that the plug-in sets.
using UnityEngine;

public class Item : ScriptableObject
{
    public string itemName;
    public bool isScrap;
    public int minValue;
    public int maxValue;
    public float weight;
    public bool twoHanded;
    public bool twoHandedAnimation;
    public bool requiresBattery;
    public bool isConductiveMetal;
    public bool itemSpawnsOnGround;
    public bool canBeGrabbedBeforeGameStart;
    public bool allowDroppingAheadOfPlayer;
    public bool syncGrabFunction;
    public bool syncDiscardFunction;
    public bool syncUseFunction;
    public Vector3 restingRotation;
    public float verticalOffset;
    public Vector3 rotationOffset;
    public Vector3 positionOffset;
    public AudioClip grabSFX;
    public Sprite itemIcon;
    public GameObject spawnPrefab;
}

public class ScanNodeProperties : MonoBehaviour
{
    public string headerText;
    public string subText;
    public int nodeType;
    public int minRange;
    public int maxRange;
    public bool requiresLineOfSight;
    public int creatureScanID;
}

/// <summary>
/// In this stub the prop is a bare MonoBehaviour. In the game these fields belong to
/// GrabbableObject, whose behaviour never runs here.
/// </summary>
public class PhysicsProp : MonoBehaviour
{
    public Item itemProperties;
    public bool grabbable;
    public bool grabbableToEnemies;
    public MeshRenderer mainObjectRenderer;
}
