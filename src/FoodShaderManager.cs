using Kyle0654.Components;
using UnityEngine;

/// <summary>
/// On every food piece: keeps the piece in the bots' search tree and a template of its volume in
/// FoodManager.foodItems.
/// </summary>
public class FoodShaderManager : MonoBehaviour
{
    /// <summary>
    /// All food pieces by their (x, z) position, for the bots.
    /// </summary>
    public static QuadTree<FoodShaderManager> unitsSearch = null;

    public BoxCollider boxCollider;
    private QuadTreePositionItem<FoodShaderManager> searchItem;

    void Awake()
    {
        boxCollider = GetComponent<BoxCollider>();
    }

    void Start()
    {
        if (unitsSearch == null)
        {
            unitsSearch = new QuadTree<FoodShaderManager>(new FRect(-1000f, 1000f, 1000f, -1000f), 16);
        }
        Vector3 pos = transform.position;
        searchItem = new QuadTreePositionItem<FoodShaderManager>(this, new Vector2(pos.x, pos.z));
        unitsSearch.Insert(searchItem);

        Vector3 size = boxCollider.bounds.size;
        int volume = (int)(size.x * size.y * size.z);
        if (!FoodManager.foodItems.ContainsKey(volume) || FoodManager.foodItems[volume] == null)
        {
            // The template outlives the scene, so spitting still works in the next game.
            GameObject template = Instantiate(gameObject);
            template.SetActive(false);
            DontDestroyOnLoad(template);
            FoodManager.foodItems[volume] = template;
        }

        if (GameManager.Instance != null)
        {
            GameManager.Instance.totalFoodCount++;
        }
    }

    void OnDestroy()
    {
        if (searchItem != null)
        {
            unitsSearch.Remove(searchItem);
        }
    }
}
