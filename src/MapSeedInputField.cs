/*
 * Keeps the map seed in PlayerPrefs under mapSeedPrefKey and shows it in the sibling InputField;
 * LaunchManager puts mapSeed into new room properties.
 */
using UnityEngine;
using UnityEngine.UI;
using System;

[RequireComponent(typeof(InputField))]
public class MapSeedInputField : MonoBehaviour {

    public static string mapSeedPrefKey = "MapSeed";
    public string mapSeed = "rabbit";

	void Start () {
        InputField inputField = GetComponent<InputField>();
        if (inputField != null)
        {
            if (PlayerPrefs.HasKey(mapSeedPrefKey))
            {
                mapSeed = PlayerPrefs.GetString(mapSeedPrefKey);
            } 
        }

        //if seed is blank use rabbit
        if (mapSeed.Trim().Length == 0)
        {
            mapSeed = "rabbit"; 
        }

        inputField.text = mapSeed;
    }

    public void SetMapSeed(string value)
    {
        // Blank or whitespace-only input falls back to "rabbit"; e.g. "  cat " is stored as "cat".
        value = value.Trim();
        if (value.Length == 0)
        {
            value = "rabbit";   
        }
        mapSeed = value;
        // #Important
        PlayerPrefs.SetString(mapSeedPrefKey, value);
        // Saving right away lets the next Start load this seed.
        PlayerPrefs.Save();
    }

}
