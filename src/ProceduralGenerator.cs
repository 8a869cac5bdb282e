/*
 * Builds a city on a grid from a seed string and spawns street, corner and block prefabs for it.
 * Awake finds or creates a SceneLoader and subscribes to its bundle-load event. Start loads three
 * asset bundles. When the event fires, the prefab names are read and sorted, and Generate runs.
 * Generate seeds Random and then runs synchronous passes that fill the shared grid in a fixed
 * order: cells, border, street pattern, corner typing, blocks. Two coroutines then request the
 * prefabs, and each loaded asset calls OnAssetLoaded, which updates the loading text and raises
 * the finished events once the loaded count reaches the requested count.
 */
using UnityEngine;
using UnityEngine.Events;

using System.Collections;
using System.Collections.Generic;

public class ProceduralGenerator : MonoBehaviour
{
	/// <summary>
	/// Set in Awake; with several instances, the last one to wake is kept.
	/// </summary>
	public static ProceduralGenerator Instance = null;
	public SceneLoader sceneLoader = null;

	/// <summary>
	/// Asset names from the "city/blocks" bundle; block sizes are parsed from these names by
	/// getBlockNameSizes.
	/// </summary>
	private List<string> prefabBlocks = new List<string>();
	private List<string> prefabFullStreets = new List<string>();
	private List<string> prefabHalfStreets = new List<string>();
	private List<string> prefabCorners = new List<string>();

	/// <summary>
	/// Corner names sorted by the "1way" to "4way" tags in OnFinishedLoadingAssetBundles;
	/// PassStreetPrefabs picks from the list that matches a corner's streetType.
	/// </summary>
	private List<string> prefab1WayCorner = new List<string>();
	private List<string> prefab2WayCorner = new List<string>();
	private List<string> prefab3WayCorner = new List<string>();
	private List<string> prefab4WayCorner = new List<string>();

	/// <summary>
	/// Blocks in creation order; each block's id equals its index here.
	/// </summary>
	public List<CityBlock> cityBlocks = new List<CityBlock>();

	
	// Seeds
	public int seedStreetDesign = 18;
	public int seedStreetPrefabs = 10;
	public int seedBlockPrefabs = 11;
	
	/// <summary>
	/// Random.Range with int arguments excludes the maximum, so each spacing between streets is 3
	/// to 7 cells with these defaults.
	/// </summary>
	public int streetWidthMin = 3;
	public int streetWidthMax = 8;
	/// <summary>
	/// Grid size in cells, including the one-cell border that PassGridPerimeter marks Empty.
	/// </summary>
	public int maxRows = 32;
	public int maxColumns = 32;
	
	/// <summary>
	/// World units per grid cell, used to turn cell coordinates into prefab positions.
	/// </summary>
	private int unitSize = 20;
	
	public UnityEvent eventGenerateStarted = new UnityEvent();
	public UnityEvent eventGenerateFinished = new UnityEvent();
	public UnityEvent eventGenerateFinishedPost = new UnityEvent();
	
	/// <summary>
	/// Indexed as grid[column][row]: the x index comes first.
	/// </summary>
	private GridCell[][] grid = null;
	private List<GridCell> corners = new List<GridCell>();

	public float loadingPct = 0.0f;
	public string previousMessage = string.Empty;
	public string txtLoadingMessage = string.Empty;
	private float generateStartTime = 0;
	
	public List<GridCell> streets = new List<GridCell>();
	
	bool streetPrefabsFinished = false;
	bool blockPrefabsFinished = false;
	
	/// <summary>
	/// Prefab requests expected, set in Generate after the grid passes; OnAssetLoaded compares
	/// assetsLoaded against it to detect the end.
	/// </summary>
	public int assetsCreating = 0;
	public int assetsLoaded = 0;
	
	
	public class OpenPosition
	{
		public enum PointType
		{
			Street,
			Block
		}
		
		private PointType type;
		public int x;
		public int y;
		public int z;
		
	}

	void Awake()
	{
		Instance = this;


        // Reuses a SceneLoader already in the scene, or creates one, so that the listener below
        // always has a target.
        GameObject goSceneLoader = GameObject.Find("SceneLoader");
        if (goSceneLoader == null)
        {
            this.sceneLoader = new GameObject("SceneLoader").AddComponent<SceneLoader>();
        } else {
            this.sceneLoader = goSceneLoader.GetComponent<SceneLoader>();
        }
        this.sceneLoader.eventFinishedAssetBundleLoad.AddListener(OnFinishedLoadingAssetBundles);
    }

	// Use this for initialization
	void Start ()
	{
		StartCoroutine(LoadAssets());
	}

    /// <summary>
    /// A negative generatePct only stores msg as previousMessage and leaves the display unchanged.
    /// Otherwise the shown percentage weights bundle loading at 10 and generation at 90: loadingPct
    /// 1.0 with generatePct 0.5 gives 10 + 45 = 55, shown as "Loading...\n55%".
    /// </summary>
    public void updateLoadingMessage(string msg, float loadingPct, float generatePct)
    {
		if (generatePct < 0)
		{
			previousMessage = msg;
			return;
		}

		if (msg.Length == 0){
			msg = previousMessage;
		}
		float totalLoadingPct = loadingPct * 10.0f + generatePct * 90.0f;
        txtLoadingMessage = "Loading...\n" + Mathf.CeilToInt(totalLoadingPct) + "%";

        // Writes to the UI only when a GameManager exists; the text is always kept in
        // txtLoadingMessage.
        if (GameManager.Instance != null)
        {
            GameManager.Instance.uiLoadingText.text = txtLoadingMessage;
        }
    }

	/// <summary>
	/// Loads the three bundles one after another, each awaited before the next. Generation does not
	/// start here; it starts when SceneLoader raises eventFinishedAssetBundleLoad, which Awake
	/// wired to OnFinishedLoadingAssetBundles.
	/// </summary>
	public IEnumerator LoadAssets()
	{

		updateLoadingMessage("Loading Blocks", 0.0f, 0);
		yield return StartCoroutine(this.sceneLoader.LoadAssetBundle("city/blocks"));

		updateLoadingMessage("Loading Street Corners", 0.33f, 0);
		yield return StartCoroutine(this.sceneLoader.LoadAssetBundle("city/corners"));

		updateLoadingMessage("Loading Streets", 0.66f, 0);
        yield return StartCoroutine(this.sceneLoader.LoadAssetBundle("city/streets"));

		updateLoadingMessage("Generating Map", 1.0f, 0);
    }

	public void OnFinishedLoadingAssetBundles()
    {
        Debug.Log("Beginning Procedural Generation");

        // Reads the bundles by the same keys that LoadAssets loaded, so those three loads must
        // have finished before this handler runs.
        prefabBlocks = new List<string>(SceneLoader.assetBundles["city/blocks"].GetAllAssetNames());
		prefabHalfStreets = new List<string>(SceneLoader.assetBundles["city/streets"].GetAllAssetNames());
		prefabCorners = new List<string>(SceneLoader.assetBundles["city/corners"].GetAllAssetNames());

		for (int i = 0; i < prefabBlocks.Count; i++)
		{
			Debug.Log("Blocks #" + i + ": " + prefabBlocks[i]);
		}
		for (int i = 0; i < prefabHalfStreets.Count; i++)
		{
			Debug.Log("Streets #" + i + ": " + prefabHalfStreets[i]);
		}
		for (int i = 0; i < prefabCorners.Count; i++)
		{
			Debug.Log("Corner #" + i + ": " + prefabCorners[i]);
		}

		// The four tag checks are independent, so a name containing more than one tag joins each
		// matching list.
		for (int i = 0; i < prefabCorners.Count; i++)
		{
			if (prefabCorners[i].Contains("4way"))
			{
				prefab4WayCorner.Add(prefabCorners[i]);
			}
			if (prefabCorners[i].Contains("3way"))
			{
				prefab3WayCorner.Add(prefabCorners[i]);
			}			
			if (prefabCorners[i].Contains("2way"))
			{
				prefab2WayCorner.Add(prefabCorners[i]);
			}
			if (prefabCorners[i].Contains("1way"))
			{
				prefab1WayCorner.Add(prefabCorners[i]);
			}
		}

		Generate();
    }

	/// <summary>
	/// The grid passes run synchronously in this order because each one reads the cell types left
	/// by the one before. Prefab loading then continues in two coroutines that run side by side.
	/// </summary>
	public void Generate()
	{
		this.eventGenerateStarted.Invoke();
		
		this.generateStartTime = Time.realtimeSinceStartup;

        string seedString = null;
        // With no room yet (the scene started alone) the saved seed is used too.
        if (PhotonNetwork.offlineMode || PhotonNetwork.room == null)
        {
            if (PlayerPrefs.HasKey(MapSeedInputField.mapSeedPrefKey))
            {
                seedString = PlayerPrefs.GetString(MapSeedInputField.mapSeedPrefKey);
            }
        } else {
            seedString = (string)PhotonNetwork.room.CustomProperties[MapSeedInputField.mapSeedPrefKey];
        }
        if (seedString == null)
        {
            seedString = "rabbit";
        }

        Debug.Log("Generating Map with Seed: " + seedString);

        // Every client must turn the same seed string into the same number, and the passes below
        // must draw from Random in the same order, or players get different maps. string.GetHashCode
        // may differ between runtimes, so the number is worked out here.
        int seedNumber = 0;
        // Rolling hash over the characters, wrapping on overflow in C#'s default unchecked
        // context; "ab" gives 97 * 31 + 98 = 3105.
        foreach (char c in seedString) seedNumber = seedNumber * 31 + c;
        Random.InitState(seedNumber);

		PassGridCreate();
		PassGridPerimeter();
		PassStreetPattern();
		PassStreetCorners();
		PassBlockCreate();
		
		// Streets include corner cells that PassStreetCorners turned back into streets, because
		// that pass has already run.
		this.assetsCreating = this.corners.Count + this.streets.Count + this.cityBlocks.Count;

		StartCoroutine(PassStreetPrefabs());
		StartCoroutine(PassBlockPrefabs());

		// Logs the finished grid at once; it does not wait for prefabs to load.
		PassOutput();
	}
	
	/// <summary>
	/// Callback passed to every SceneLoader.LoadAsset call. Completion is detected by equality, so
	/// each requested asset must report exactly once.
	/// </summary>
	public void OnAssetLoaded(string assetName)
	{
		this.assetsLoaded++;
		if (this.assetsLoaded == this.assetsCreating){
			float generateEndTime = Time.realtimeSinceStartup;
			float generateDuration = generateEndTime - this.generateStartTime;
			Debug.Log("Generation took " + generateDuration + " seconds");

			StartCoroutine(OnFinished());
			updateLoadingMessage("Finished in " + generateDuration + " seconds.", 1.0f, 1.0f);
			return;
		}

		// For example, 50 of 200 loaded gives 0.25; with loadingPct 1.0 the display shows ceil(10
		// + 22.5) = 33%.
		float generatePct = (float)this.assetsLoaded / this.assetsCreating;

		// Only the last path segment of the asset name is passed on.
		string[] names = assetName.Split('/');

		updateLoadingMessage("Loaded " + names[names.Length - 1], 1.0f, generatePct);
	}
	
	/// <summary>
	/// Raises the finished event, then raises the post event half a second of scaled time later.
	/// </summary>
	public IEnumerator OnFinished()
	{
		this.eventGenerateFinished.Invoke();
		yield return new WaitForSeconds(0.5f);
		this.eventGenerateFinishedPost.Invoke();		
	}
	
	
	public void PassGridCreate()
	{
		// Every cell starts as Any, meaning free for a block, and records its own column and row.
		grid = new GridCell[this.maxColumns][];
		for (int x = 0; x < this.maxColumns; x++)
		{
			grid[x] = new GridCell[this.maxRows];
			for (int y = 0; y < this.maxRows; y++)
			{
				GridCell newCell = new GridCell(CellType.Any);
				newCell.x = x;
				newCell.y = y;
				grid[x][y] = newCell;
			}	
		}
		
	}
	/// <summary>
	/// Marks the outer ring Empty and the interior Any. Street walks stop at Empty cells, and block
	/// growth treats them as walls.
	/// </summary>
	public void PassGridPerimeter()	
	{
		string perimeterOutput = string.Empty;

		for (int y = 0; y < this.maxRows; y++)
		{
			for (int x = 0; x < this.maxColumns; x++)
			{
				if (x == 0 || x == this.maxColumns - 1 || y == 0 || y == this.maxRows - 1){
					grid[x][y].cellType = CellType.Empty;
					perimeterOutput += "+";
				} else {
					grid[x][y].cellType = CellType.Any;
					perimeterOutput += "_";
				}
			}
			perimeterOutput += "\n";
		}
	}
	
	/// <summary>
	/// Picks street crossing points across the grid in bands of rows. x advances by 3 to 7 cells.
	/// When x reaches the last column, it wraps to 0 and the next band starts below the deepest y
	/// used so far. Each point gets a y 3 to 7 rows into its band. The loop stops after 20 steps or
	/// when a y reaches the bottom border. Example with 32 columns: x = 5 with a roll of 4 and band
	/// 0 marks (5, 4).
	/// </summary>
	public void PassStreetPattern()
	{
		int count = 20;
		
		int x = 0;
		int y = 0;
		int rowCount = 0;
		int rowOffset = 0;
		int maxY = 0;
		
		int i;
		for (i = 0; i < count; i++)
		{
			x += Random.Range(this.streetWidthMin, this.streetWidthMax);
			if (x >= this.maxColumns - 1) {
				x = 0;
				rowCount++;
				rowOffset = maxY;
			} else {
				y = rowOffset + Random.Range(this.streetWidthMin, this.streetWidthMax);
				if (y > maxY) {
					maxY = y;
				}
				
				if (y >= this.maxRows - 1) {
					break;
				}

				// A point one cell inside the right or bottom edge is moved onto the edge itself.
				if (x == this.maxColumns - 2){
					x += 1;
				}
				if (y == this.maxRows - 2){
					y += 1;
				}

				StreetWalkMark(x, y);
			}
		}
		
		// Two extra runs of points: one along the second-to-last row, and one down the
		// second-to-last column, each starting 4 or 5 cells in and spaced 3 to 7 apart.
		int x2 = Random.Range(4, 6);
		while (x2 < this.maxColumns)
		{
			StreetWalkMark(x2, this.maxRows - 2);
			x2 += Random.Range(this.streetWidthMin, this.streetWidthMax);
		}
		
		int y2 = Random.Range(4, 6);
		while (y2 < this.maxRows)
		{
			StreetWalkMark(this.maxColumns - 2, y2);
			y2 += Random.Range(this.streetWidthMin, this.streetWidthMax);
		}
	}

	/// <summary>
	/// Makes (x, y) a Corner. It then lays a horizontal street leftward along row y and a vertical
	/// street toward smaller y in column x. Each walk ends at the first Street, Corner or Empty
	/// cell it meets, and turns the meeting cell into a Corner so the later corner pass can type
	/// the junction. Out-of-grid points are ignored.
	/// </summary>
	public void StreetWalkMark(int x, int y)
	{
		if (x < 0 || y < 0 || x >= this.maxColumns || y >= this.maxRows){
			return;
		}

		
		GridCell corner = grid[x][y];
		corner.cellType = CellType.Corner;
		int initialX = x;
		int finalY = y;

		// left path
		for (; x >= 0; x--)
		{
			GridCell inc = GetCell(x, finalY);
			GridCell up = GetCell(x, finalY - 1);
			GridCell left = GetCell(x - 1, finalY);
			GridCell right = GetCell(x + 1, finalY);
			GridCell down = GetCell(x, finalY + 1);
			
			// On the row just above the bottom border, the left walk ends before laying any
			// street.
			if (finalY + 1 >= this.maxRows - 1)
			{
				if (finalY + 1 < this.maxRows) {
					inc = grid[x][finalY+1];
				}
				break;
			}

			// The starting cell skips these checks, so the walk does not stop on its own corner.
			if (x != initialX){
				// A road directly below means this row would run alongside it. This cell is reset
				// to Any and the previous cell becomes the end corner.
				if (down != null && (down.cellType == CellType.Street || down.cellType == CellType.Corner || down.cellType == CellType.Empty)){
					inc.cellType = CellType.Any;
					right.cellType = CellType.Corner;
					x = initialX;
					break;
				}
			}
			
			if (x != initialX){
				// Reaching a road on the left ends the walk with a junction there. If a road is
				// also above, this cell becomes a corner as well.
				if (left != null && (left.cellType == CellType.Street || left.cellType == CellType.Corner || left.cellType == CellType.Empty)){
					inc.cellType = CellType.Street;
					if (up != null){
						if (up.cellType == CellType.Street || up.cellType == CellType.Corner || up.cellType == CellType.Empty){
							inc.cellType = CellType.Corner;
						}
					}
					left.cellType = CellType.Corner;
					break;
				}
			}
			if (x != initialX){
				if (up != null && (up.cellType == CellType.Street || up.cellType == CellType.Corner || up.cellType == CellType.Empty))
				{
					up.cellType = CellType.Corner;
					inc.cellType = CellType.Corner;
					break;
				}
			}
			
			if (x != initialX){
				if (inc.cellType == CellType.Street || inc.cellType == CellType.Corner || inc.cellType == CellType.Empty){
					inc.cellType = CellType.Corner;
					break;
				}
			}
			
			// Existing corners and border cells keep their type; every other cell becomes part of
			// the street.
			if (inc.cellType != CellType.Corner && inc.cellType != CellType.Empty)
			{
				inc.cellType = CellType.Street;
			}
		}
		
		
		// down path
		for (; y >= 0; y--)
		{
			GridCell cell = grid[initialX][y];
			GridCell down = GetCell(initialX, y - 1);
			GridCell upLeft = GetCell(initialX - 1, y - 1);
			GridCell upRight = GetCell(initialX + 1, y - 1);
			GridCell left = GetCell(initialX - 1, y);
			GridCell right = GetCell(initialX + 1, y);

			// Above row 2, a road diagonally ahead together with a road beside the current cell
			// ends the walk. Corners are placed where the two roads meet, so that parallel streets
			// one cell apart are not both laid.
			if (y > 1){						
				if (upLeft != null) {
					if (upLeft.cellType == CellType.Street || upLeft.cellType == CellType.Corner || upLeft.cellType == CellType.Empty) {
						if (left.cellType == CellType.Street || left.cellType == CellType.Corner || left.cellType == CellType.Empty || right.cellType == CellType.Street || right.cellType == CellType.Corner || right.cellType == CellType.Empty) {
							if (y == this.maxRows - 1) {
								cell.cellType = CellType.Street;
							}
							
							if (down.cellType == CellType.Street || down.cellType == CellType.Corner || down.cellType == CellType.Empty || cell.cellType == CellType.Street || cell.cellType == CellType.Corner || cell.cellType == CellType.Empty){
								cell.cellType = CellType.Corner;
								if (upRight != null){
									if (upRight.cellType == CellType.Street || upRight.cellType == CellType.Corner || upRight.cellType == CellType.Empty){
										down.cellType = CellType.Corner;
									}
								}
							} else if (y < this.maxRows - 1) {
								GridCell lastCell = GetCell(initialX, y + 1);
								if (lastCell.cellType == CellType.Street || lastCell.cellType == CellType.Corner || lastCell.cellType == CellType.Empty){
									lastCell.cellType = CellType.Corner;
								}
							}
							break;
						}
					}
				}
				
				if (upRight != null) {
					if (upRight.cellType == CellType.Street || upRight.cellType == CellType.Corner || upRight.cellType == CellType.Empty) {
						if (left.cellType == CellType.Street || left.cellType == CellType.Corner || left.cellType == CellType.Empty || right.cellType == CellType.Street || right.cellType == CellType.Corner || right.cellType == CellType.Empty) {
							if (down.cellType == CellType.Street || cell.cellType == CellType.Street || cell.cellType == CellType.Empty) {
								cell.cellType = CellType.Corner;
								if (upLeft.cellType == CellType.Street || upLeft.cellType == CellType.Empty) {
									down.cellType = CellType.Corner;
								}
							}
							break;
						}
					}
				}
			}
			
							
			// In the column next to the right border, the vertical walk ends at its first step
			// without laying cells.
			if ((initialX + 1) >= this.maxColumns - 1)
			{
				if (initialX + 1 < this.maxColumns)
				{
					cell = grid[initialX + 1][y];
				}
				break;
			}


			if (y != finalY){
				if (cell.cellType == CellType.Street || cell.cellType == CellType.Corner || cell.cellType == CellType.Empty)
				{
					cell.cellType = CellType.Corner;
					break;
				}
			}
			// If the cell just past the start is already a road, the walk ends at once and the
			// start corner alone joins them.
			if (initialX != maxColumns-1 && y == finalY)
			{
				if (down.cellType == CellType.Street || down.cellType == CellType.Corner || down.cellType == CellType.Empty)
				{
					break;
				}
			}
			if (cell.cellType != CellType.Corner && cell.cellType != CellType.Empty)
			{
				cell.cellType = CellType.Street;
				// A rotation of 90 marks vertical street pieces; horizontal ones keep 0.
				cell.rotation = 90;
			}
		}
		
		if (x == initialX){
			if (x == this.maxColumns - 1){
				corner.cellType = CellType.Corner;
			}
		}
		
		// When the vertical walk ended at its first step on the bottom row with no road above, the
		// start becomes a plain street piece, not a corner.
		if (y == finalY) {
			GridCell upCell = GetCell(initialX, finalY - 1);
			if (finalY == this.maxRows - 1)
			{
				if (upCell.cellType != CellType.Street && upCell.cellType != CellType.Corner && upCell.cellType != CellType.Empty)
				{
					corner.cellType = CellType.Street;
				}
			}
		}

		PassOutput();
	}

	/// <summary>
	/// Returns null outside the grid, so callers can probe neighbours at the edges; the checks on
	/// null above rely on this.
	/// </summary>
	public GridCell GetCell(int x, int y){
		if (x < 0 || y < 0 || x >= this.maxColumns || y >= this.maxRows){
			return null;
		}
		
		return grid[x][y];
	}
	
	/// <summary>
	/// Scans the interior row by row, left to right. Each cell still Any seeds a new block. Cells
	/// claimed by earlier blocks are Block by then and are skipped.
	/// </summary>
	public void PassBlockCreate()
	{
		int rowStart = 1;
		int rowEnd = this.maxRows - 1;
		int colStart = 1;
		int colEnd = this.maxColumns - 1;
		
		for (int y = rowStart; y < rowEnd; y++)
		{
			for (int x = colStart; x < colEnd; x++)
			{
				GridCell cell = grid[x][y];
				if (cell.cellType.Equals(CellType.Street)){
					continue;
				} else if (cell.cellType.Equals(CellType.Corner)){
					continue;
				} else if (cell.cellType == CellType.Empty){
					continue;
				} else if (cell.cellType.Equals(CellType.Block)){
					continue;
				}
				

				CreateCityBlock(x, y);
			}
		}
	}
	
	/// <summary>
	/// Grows a free rectangle from (x, y) to the right and downward, at most 4 by 4. Growth stops
	/// at a row whose free run differs from the first row's width. Example: a free area 6 wide and
	/// 3 tall gives rows of 4, 4, 4, so minWidth 4 and height 3. A prefab is then chosen that fits,
	/// and only its cells are marked. The rest of the area stays Any and seeds later blocks.
	/// Returns null, leaving the cell Any, when nothing fits.
	/// </summary>
	public CityBlock CreateCityBlock(int x, int y)
	{
		int originalStartX = x;
		int originalStartY = y;
		
		GridCell cell = null;
		
		CityBlock block = new CityBlock(originalStartX, originalStartY, 0, 0);
		
		int minWidth = 0;
		
		int maxWidth = maxColumns;
		
		int width = 0;
		int height = 0;
		
		for (y = originalStartY; y < maxRows; y++)
		{
			width = 0;
			for (x = originalStartX; x < maxWidth; x++)
			{
				cell = GetCell(x, y);

				if (cell.cellType == CellType.Street){
					break;
				} else if (cell.cellType == CellType.Corner){
					break;
				} else if (cell.cellType == CellType.Block){
					break;
				} else if (cell.cellType == CellType.Empty){
					break;
				}

				// The check comes before the increment, so width never exceeds 4.
				if (width >= 4){
					break;
				}
				width++;
			}
			
			if (width == 0){
				break;
			}
			
			if (minWidth != 0 && minWidth != width){
				break;
			}
			
			if (height >= 4){
				break;
			}
			height++;
			minWidth = width;
		}

		if (minWidth == 0 || height == 0){
			return null;
		}

		block.width = minWidth;
		block.height = height;

		string prefabName = null;
		
		List<string> blockMatchingNames = new List<string>();
		List<Vector2> blockMatchingSizes = new List<Vector2>();
		List<bool> blockMatchingRotation0 = new List<bool>();

		for (int i = 0; i < prefabBlocks.Count; i++)
		{
			prefabName = prefabBlocks[i];

			Vector2 blockSize = getBlockNameSizes(prefabName);

			if (blockSize.x == 0 || blockSize.y == 0){
				continue;
			}

			// Each fitting prefab is entered (w * h)^2 times, so larger prefabs are picked more
			// often: a 2x2 gets 16 entries and a 1x1 gets 1.
			if (minWidth >= (int)blockSize.x && height >= (int)blockSize.y)
			{
				int prefabMatchingCount = (int)(blockSize.x * blockSize.y * blockSize.x * blockSize.y);
				for (int p = 0; p < prefabMatchingCount; p++){
					blockMatchingNames.Add(prefabName);
					blockMatchingSizes.Add(blockSize);
					blockMatchingRotation0.Add(false);		
				}
			} else if (minWidth >= (int)blockSize.y && height >= (int)blockSize.x) {
				float tempBlockSize = blockSize.x;
				blockSize.x = blockSize.y;
				blockSize.y = tempBlockSize;

				int prefabMatchingCount = (int)(blockSize.x * blockSize.y * blockSize.x * blockSize.y);

				for (int p = 0; p < prefabMatchingCount; p++){
					blockMatchingNames.Add(prefabName);
					blockMatchingSizes.Add(blockSize);
					blockMatchingRotation0.Add(true);	
				}
			}
		}

		if (blockMatchingNames.Count == 0) {
			return null;
		}

		int index = Random.Range(0, blockMatchingNames.Count);
		prefabName = blockMatchingNames[index];
		block.prefabName = prefabName;
		block.width = (int)blockMatchingSizes[index].x;
		block.height = (int)blockMatchingSizes[index].y;
		// A flag of true, the swapped fit, gives rotation 0; an unswapped fit gives 90.
		block.rotation = blockMatchingRotation0[index] ? 0 : 90;

		BlockMarkCells(block);
		
		
		block.id = this.cityBlocks.Count;
		this.cityBlocks.Add(block);
		
		return block;
	}
	
	/// <summary>
	/// Reads a size from the file name. For a path ending in "block2x3_a_b.prefab", the name splits
	/// on '_' into three parts and the first part yields (2, 3). A name without exactly three parts
	/// returns zero and is skipped by the caller. Non-numeric sizes make int.Parse throw.
	/// </summary>
	public Vector2 getBlockNameSizes(string pname)
	{
		string[] parts = pname.Split('/');
		string partName = parts[parts.Length - 1].Replace(".prefab", string.Empty);
		string[] sizes = partName.Split('_');
		
		if (sizes.Length != 3){
			return Vector2.zero;
		}
		
		string cleanSize = sizes[0].Replace("block", string.Empty);
		
		string[] wxh = cleanSize.Split('x');
		
		int width = int.Parse(wxh[0]);
		int height = int.Parse(wxh[1]);

		return new Vector2(width, height);
	}
	
	/// <summary>
	/// Claims the block's cells so that PassBlockCreate and later CreateCityBlock calls treat them
	/// as walls.
	/// </summary>
	public void BlockMarkCells(CityBlock block)
	{
		int x = block.startX;
		int y = block.startY;
		int width = block.width;
		int height = block.height;
		
		for (y = block.startY; y < block.startY + height; y++)
		{
			for (x = block.startX; x < block.startX + width; x++)
			{
				GridCell cell = GetCell(x, y);
				cell.cellType = CellType.Block;
				cell.cityBlock = block;
			}
		}
	}
	
	
	/// <summary>
	/// Collects Street cells into streets and types every Corner by the road neighbours around it.
	/// Only Street and Corner neighbours count; Empty border cells do not. Bits: up 1, left 2,
	/// right 4, down 8. Example: up plus right gives mask 5, a 2-way corner at rotation 0.
	/// </summary>
	public void PassStreetCorners()
	{
		for (int y = 0; y < this.maxRows; y++)
		{
			for (int x = 0; x < this.maxColumns; x++)
			{
				GridCell cell = GetCell(x, y);
				if (cell.cellType == CellType.Street){
					// On a border cell the row check runs second, so it wins where a row and a
					// column edge meet.
					if (x == 0 || x == this.maxColumns - 1){
						cell.rotation = 90;
					}
					if (y == 0 || y == this.maxRows - 1){
						cell.rotation = 0;
					}
					this.streets.Add(cell);
				} else if (cell.cellType.Equals(CellType.Corner)){
					GridCell cellUp = GetCell(x, y - 1);
					GridCell cellLeft = GetCell(x - 1, y);
					GridCell cellRight = GetCell(x + 1, y);
					GridCell cellDown = GetCell(x, y + 1);

					int upBit = 1;
					int leftBit = 2;
					int rightBit = 4;
					int downBit = 8;
					
					int upMask = cellUp != null && (cellUp.cellType.Equals(CellType.Street) || cellUp.cellType.Equals(CellType.Corner)) ? upBit : 0;
					int leftMask = cellLeft != null && (cellLeft.cellType.Equals(CellType.Street) || cellLeft.cellType.Equals(CellType.Corner)) ? leftBit : 0;
					int rightMask = cellRight != null && (cellRight.cellType.Equals(CellType.Street) || cellRight.cellType.Equals(CellType.Corner)) ? rightBit : 0;
					int downMask = cellDown != null && (cellDown.cellType.Equals(CellType.Street) || cellDown.cellType.Equals(CellType.Corner)) ? downBit : 0;
					
					int mask = upMask | leftMask | rightMask | downMask;
					
					int count = 0;
					if (upMask > 0){
						count++;
					}
					if (leftMask > 0){
						count++;
					}
					if (rightMask > 0){
						count++;
					}
					if (downMask > 0){
						count++;
					}
					
					bool save = true;
					
					switch (count)
					{
					case 1:
						cell.streetType = StreetType.Corner1Way;
						if (mask == rightBit){
							cell.rotation = 180;	
						} else if (mask == downBit){
							cell.rotation = 270;
						} else if (mask == leftBit){
							cell.rotation = 0;
						} else if (mask == upBit){
							cell.rotation = 90;
						} else {
							cell.cellType = CellType.Street;
							this.streets.Add(cell);
							
							save = false;
						}
						break;
					case 2:
						cell.streetType = StreetType.Corner2Way;								
						if (mask == (leftBit | downBit)){
							cell.rotation = 180;
						} else if (mask == (upBit | leftBit)){
							cell.rotation = 270;
						} else if (mask == (upBit | rightBit)){
							cell.rotation = 0;
						} else if (mask == (downBit | rightBit)){
							cell.rotation = 90;
						} else {
							cell.cellType = CellType.Street;
							this.streets.Add(cell);
							
							save = false;
						}
						break;
					case 3:
						cell.streetType = StreetType.Corner3Way;
						if (mask == (upBit | leftBit | rightBit)){
							cell.rotation = 180;
						} else if (mask == (upBit | downBit | rightBit)){
							cell.rotation = 270;
						} else if (mask == (downBit | leftBit | rightBit)){
							cell.rotation = 0;
						} else if (mask == (downBit | upBit | leftBit)) {
							cell.rotation = 90;
						} else {
							cell.cellType = CellType.Street;
							this.streets.Add(cell);
							
							save = false;
						}
						break;
					case 4:
						cell.streetType = StreetType.Corner4Way;
						// A 4-way corner looks the same from all sides, so it draws a random
						// quarter turn. This consumes a Random value during typing, which is part
						// of the fixed draw order.
						cell.rotation = Random.Range(0, 4) * 90;
						break;
					}

					if (save){
						corners.Add(cell);
					}
				}
			}
		}		
	}
	
	/// <summary>
	/// Requests one corner prefab per typed corner, then one half-street prefab per street cell.
	/// The coroutine yields on each SceneLoader.LoadAsset result, and OnAssetLoaded is the
	/// callback.
	/// </summary>
	public IEnumerator PassStreetPrefabs()
	{
		// Centres the map on the origin. Grid y is flipped so row 0 lands at the largest z. With
		// 32 rows and a unitSize of 20, cell (0, 0) lands at x = -320, z = 31 * 20 - 320 = 300.
		int halfWidth = this.maxColumns / 2;
		int halfHeight = this.maxRows / 2;

		int xOffset = halfWidth * this.unitSize;
		int yOffset = halfHeight * this.unitSize;
		
		updateLoadingMessage("Generating Corners", 1.0f, 0);

		for (int i = 0; i < corners.Count; i++)
		{		
			GridCell corner = corners[i];
			string prefabName = null;

			switch (corner.streetType)
			{
			case StreetType.Corner1Way:
				prefabName = prefab1WayCorner[Random.Range(0, prefab1WayCorner.Count)];
				break;
			case StreetType.Corner2Way:
				prefabName = prefab2WayCorner[Random.Range(0, prefab2WayCorner.Count)];
				break;
			case StreetType.Corner3Way:
				prefabName = prefab3WayCorner[Random.Range(0, prefab3WayCorner.Count)];
				break;
			case StreetType.Corner4Way:
				prefabName = prefab4WayCorner[Random.Range(0, prefab4WayCorner.Count)];
				break;
			}
			
			Vector3 pos = new Vector3();
			pos.x = corner.x * this.unitSize - xOffset;
			pos.z = ((maxRows - 1) - corner.y) * this.unitSize - yOffset;
			
			// Each rotation moves the placement point by one cell so the rotated piece still
			// covers its own cell.
			if (corner.rotation == 90){
				pos.z -= this.unitSize;
			} else if (corner.rotation == 180){
				pos.z -= this.unitSize;
				pos.x -= this.unitSize;
			} else if (corner.rotation == 270){
				pos.x -= this.unitSize;
			}

			if (prefabName == null){
				yield return null;
			}

			yield return this.sceneLoader.LoadAsset("city/corners", prefabName, pos, corner.rotation, OnAssetLoaded);
			yield return null;
		}
		
		updateLoadingMessage("Generating Streets", 1.0f, 0);

		for (int i =  0; i < streets.Count; i++)
		{
			GridCell street = streets[i];
			string prefabName = prefabHalfStreets[Random.Range(0, prefabHalfStreets.Count)];

			
			Vector3 pos = new Vector3();
			pos.x = street.x * this.unitSize - xOffset;
			pos.z = ((maxRows - 1) - street.y) * this.unitSize - yOffset;
			if (street.rotation == 90)
			{
				pos.z -= this.unitSize;
			} else if (street.rotation == 180) {
				pos.z -= this.unitSize;
				pos.x -= this.unitSize;
			} else if (street.rotation == 270) {
				pos.x -= this.unitSize;
			}

			yield return this.sceneLoader.LoadAsset("city/streets", prefabName, pos, street.rotation, OnAssetLoaded);

		}
		
		this.streetPrefabsFinished = true;
	}
	
	/// <summary>
	/// Requests each block prefab. The x position is moved right by width - 1 cells, and a rotation
	/// of 90 moves it back in z by the block's height.
	/// </summary>
	public IEnumerator PassBlockPrefabs()
	{
		int halfWidth = this.maxColumns / 2;
		int halfHeight = this.maxRows / 2;
		
		int xOffset = halfWidth * this.unitSize;
		int yOffset = halfHeight * this.unitSize;

		updateLoadingMessage("Generating City Blocks", 1.0f, 0);

		for (int i = 0; i < cityBlocks.Count; i++)
		{
			CityBlock cityblock = cityBlocks[i];
			
			int width = cityblock.width;
			int height = cityblock.height;
			
			Vector3 pos = new Vector3();
			pos.x = cityblock.startX * this.unitSize - xOffset + this.unitSize * (width - 1);
			pos.z = ((maxRows - 1) - cityblock.startY) * this.unitSize - yOffset;

			if (cityblock.rotation == 90){
				pos.z -= this.unitSize * height;
			}

			yield return this.sceneLoader.LoadAsset("city/blocks", cityblock.prefabName, pos, cityblock.rotation, OnAssetLoaded);
		}

		this.blockPrefabsFinished = true;
	}

	/// <summary>
	/// Logs the grid as text, one line per row. The legend: 0 is a street, 1 to 4 are typed
	/// corners, 9 is a corner not yet typed, and _ is any other cell. StreetWalkMark also calls it
	/// after every walk, so the log shows the streets as they are built up.
	/// </summary>
	public void PassOutput()
	{
		string gridOutput = string.Empty;

		for (int y = 0; y < this.maxRows; y++)
		{
			for (int x = 0; x < this.maxColumns; x++)
			{
				GridCell cell = GetCell(x, y);
				switch (cell.cellType)
				{
				case CellType.Street:
					gridOutput += "0";
					break;
				case CellType.Corner:
					switch (cell.streetType)
					{
					case StreetType.Corner1Way:
						gridOutput += "1";
						break;
					case StreetType.Corner2Way:
						gridOutput += "2";
						break;
					case StreetType.Corner3Way:
						gridOutput += "3";
						break;
					case StreetType.Corner4Way:
						gridOutput += "4";
						break;
					default:
						gridOutput += "9";
						break;
					}
					break;
				default:
					gridOutput += "_";
					break;
				}
			}
			gridOutput += "\n";
		}

		Debug.Log(gridOutput);
	}
	
	/// <summary>
	/// A rectangle of cells whose top-left cell is (startX, startY), with width along columns and
	/// height along rows. The chosen prefabName and rotation are set in CreateCityBlock.
	/// </summary>
	public class CityBlock
	{
		public int id;
		public int index;
		public int width;
		public int height;
		public int startX;
		public int startY;
		public int rotation;
		public bool processed = false;
		public GridCell[][] cells;
		public GameObject block;
		public string prefabName;
		public GameObject prefab;
		public List<GameObject> streets;
		
		public CityBlock(int gridX, int gridY, int width, int height)
		{
			this.startX = gridX;
			this.startY = gridY;
			this.width = width;
			this.height = height;
		}
	}
	
	/// <summary>
	/// One grid square. rotation is in degrees, a multiple of 90. streetType applies only to Corner
	/// cells. cityBlock is set once BlockMarkCells claims the cell.
	/// </summary>
	public class GridCell
	{
		public CityBlock cityBlock;
		public CellType cellType;
		public StreetType streetType;
		public int rotation;
		public int x = 0;
		public int y = 0;
		
		public GridCell(CellType type)
		{
			this.cellType = type;
		}
	}
	
	public enum CellType
	{
		/// <summary>
		/// Any marks a cell free for block growth. Empty marks the border. The passes shown here
		/// write only Street, Corner, Block and these two.
		/// </summary>
		Any = 0,
		Empty,
		Street,
		Corner,
		Corner1Way,
		Corner2Way,
		Corner3Way,
		Corner4Way,
		Block,

		Cemetary,
		Park,
		Residential,
		Commercial,
		Business,
		Downtown,
		Hub,
		Port,
		
		LAST
	}

	public enum StreetType
	{
		/// <summary>
		/// As the first member, FullStreet is the default streetType of every new GridCell.
		/// </summary>
		FullStreet,
		HalfStreet,
		
		Corner1Way,
		Corner2Way,
		Corner3Way,
		Corner4Way
	}
	
	// Update is called once per frame
	void Update () {

	}
}
