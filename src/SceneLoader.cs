using System.Collections;
using System.Collections.Generic;
using System.IO;
using UnityEngine;
using UnityEngine.Events;

/// <summary>
/// Loads the city's asset bundles from the streaming assets folder and places their prefabs.
/// </summary>
public class SceneLoader : MonoBehaviour
{
    /// <summary>
    /// Bundles stay loaded for the whole run; a bundle can't be loaded twice.
    /// </summary>
    public static Dictionary<string, AssetBundle> assetBundles = new Dictionary<string, AssetBundle>();
    private static AssetBundleManifest manifest = null;

    public UnityEvent eventFinishedAssetBundleLoad = new UnityEvent();

    private HashSet<string> bundlesReady = new HashSet<string>();
    private bool finished = false;

    public IEnumerator LoadAssetBundle(string bundleName)
    {
        if (!assetBundles.ContainsKey(bundleName))
        {
            AssetBundleCreateRequest request = AssetBundle.LoadFromFileAsync(Path.Combine(Application.streamingAssetsPath, bundleName));
            yield return request;
            assetBundles[bundleName] = request.assetBundle;
        }
        bundlesReady.Add(bundleName);

        // Fires once, when this loader has every bundle the build lists.
        if (manifest == null)
        {
            AssetBundle manifestBundle = AssetBundle.LoadFromFile(Path.Combine(Application.streamingAssetsPath, "StreamingAssets"));
            manifest = manifestBundle.LoadAsset<AssetBundleManifest>("AssetBundleManifest");
        }
        if (finished)
        {
            yield break;
        }
        foreach (string name in manifest.GetAllAssetBundles())
        {
            if (!bundlesReady.Contains(name))
            {
                yield break;
            }
        }
        finished = true;
        eventFinishedAssetBundleLoad.Invoke();
    }

    public IEnumerator LoadAsset(string bundleName, string assetName, Vector3 position, float rotation, UnityAction<string> onLoaded)
    {
        // A cell the generator found no prefab for still counts as loaded, so generation can finish.
        if (assetName == null)
        {
            onLoaded(string.Empty);
            yield break;
        }
        AssetBundleRequest request = assetBundles[bundleName].LoadAssetAsync<GameObject>(assetName);
        yield return request;
        Instantiate(request.asset, position, Quaternion.Euler(0, rotation, 0));
        onLoaded(assetName);
    }
}
