/*
 * Stores the chosen game mode in a static field readable from anywhere, and keeps one GameMode
 * object alive across scene loads, with IsOffline treating every mode except Online as offline.
 */
using UnityEngine;

public class GameMode: MonoBehaviour {

    public static GameMode Instance;
    public enum Mode {
        Online,
        Bots,
        TimeTrial,
        SpeedGrow,
    }

    public static Mode mode = Mode.Online;

    private bool destroyNow;

    void Awake() {

    }

    public static bool IsOffline() {
		return !(mode == Mode.Online);
	}

	public static bool IsMode(Mode test) {
		return mode == test;
	}

	// Use this for initialization
	void Start () {
        GameObject[] objs = GameObject.FindGameObjectsWithTag("GameMode");
        // When an earlier tagged object already exists, this one destroys itself so the earlier
        // one stays as Instance.
        if (objs.Length > 1) {
            DestroyImmediate(this.gameObject);
        }
        else {
            Instance = this;
            DontDestroyOnLoad(this.gameObject);
        }
	}
}
