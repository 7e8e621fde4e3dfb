using UnityEngine;
using System.Collections;

/// <summary>
/// A tank on the map's grid, one unit a cell. Orders move it one cell or fire along its facing;
/// hits and destroyed bricks are scored through GameplayManager.OnAddScore, whose iTank is the
/// tank that was hit, or for a brick the shooter's opponent.
/// </summary>
public class TankController : MonoBehaviour
{
	public int											iTank = 1;
	public int											iMapWidth = 10;
	public int											iMapHeight = 8;

	private int											iX;
	private int											iZ;
	private int											iYaw;
	private int											iHealth = 2;
	private bool										bEnemy = false;
	private bool										bSpawned = false;
	private bool										bDestroyed = false;
	private float										fFireTime = -100.0f;
	private MeshRenderer								hRenderer;

	// the order codes: 0 left, 1 right, 2 up, 3 down
	private static int[]								iStepX = { -1, 1, 0, 0 };
	private static int[]								iStepZ = { 0, 0, 1, -1 };
	private static int[]								iYaws = { 270, 90, 0, 180 };

	void Awake()
	{
		hRenderer = GetComponent<MeshRenderer>();
		hRenderer.enabled = false;
	}

	/// <summary>
	/// Shown once spawned; an enemy in grass stays hidden unless it fired within the turn.
	/// </summary>
	void Update()
	{
		hRenderer.enabled = bSpawned && !(bEnemy && IsInGrass() && Time.time - fFireTime > 5.0f);
	}

	public void OnSetTransform(int x, int z, int yaw, bool smooth)
	{
		iX = x;
		iZ = z;
		iYaw = yaw;

		transform.rotation = Quaternion.Euler(0, yaw, 0);

		Vector3 vPosition = new Vector3(x, transform.position.y, z);
		if(smooth)
			iTween.MoveTo(gameObject, iTween.Hash("position", vPosition, "easetype", iTween.EaseType.easeInOutCubic, "time", 0.5f));
		else
			transform.position = vPosition;
	}

	public int[] OnGetTransform()
	{
		return new int[] { iX, iZ, iYaw };
	}

	public bool IsInGrass()
	{
		return FindAt("Grass", iX, iZ) != null;
	}

	void OnSpawn()
	{
		bSpawned = true;
	}

	void OnSetEnemy(bool bIsEnemy)
	{
		bEnemy = bIsEnemy;
	}

	void OnMoveOrder(int iDirection)
	{
		int x = iX + iStepX[iDirection];
		int z = iZ + iStepZ[iDirection];

		if(IsInside(x, z) && StandingBrickAt(x, z) == null && FindAt("Stones", x, z) == null && OtherTankAt(x, z) == null)
			OnSetTransform(x, z, iYaws[iDirection], true);
		else
			OnSetTransform(iX, iZ, iYaws[iDirection], true);
	}

	void OnFireOrder()
	{
		StartCoroutine(Fire(false));
	}

	void OnFireRocketOrder()
	{
		StartCoroutine(Fire(true));
	}

	/// <summary>
	/// The shot flies cell by cell along the facing until the first standing brick, stone, the
	/// other tank or the map's edge; it lands after its flight time.
	/// </summary>
	IEnumerator Fire(bool bRocket)
	{
		fFireTime = Time.time;
		Camera.main.SendMessage(bRocket ? "OnHardShake" : "OnSoftShake");

		yield return new WaitForSeconds(0.2f);

		int iDirection = System.Array.IndexOf(iYaws, iYaw);
		for(int x = iX + iStepX[iDirection], z = iZ + iStepZ[iDirection]; IsInside(x, z); x += iStepX[iDirection], z += iStepZ[iDirection])
		{
			BrickWall hBrick = StandingBrickAt(x, z);
			if(hBrick != null)
			{
				hBrick.OnHit();
				GameplayManager.instance.OnAddScore(3 - iTank, 5, hBrick.transform.position);
				yield break;
			}

			if(FindAt("Stones", x, z) != null)
				yield break;

			TankController hTank = OtherTankAt(x, z);
			if(hTank != null)
			{
				hTank.OnHit(bRocket);
				yield break;
			}
		}
	}

	/// <summary>
	/// A hit scores 10, 15 in grass; a shell takes one of two points of health, a rocket all.
	/// </summary>
	void OnHit(bool bRocket)
	{
		GameplayManager.instance.OnAddScore(iTank, IsInGrass() ? 15 : 10, transform.position);

		iHealth = bRocket ? 0 : iHealth - 1;
		if(iHealth <= 0)
		{
			bDestroyed = true;
			Camera.main.SendMessage("OnHardShake");

			GameplayManager.instance.OnTankDestroyed(iTank);
			Destroy(gameObject);
		}
	}

	bool IsInside(int x, int z)
	{
		return x >= 0 && z >= 0 && x < iMapWidth && z < iMapHeight;
	}

	static GameObject FindAt(string sTag, int x, int z)
	{
		foreach(GameObject hObject in GameObject.FindGameObjectsWithTag(sTag))
		{
			if(Mathf.RoundToInt(hObject.transform.position.x) == x && Mathf.RoundToInt(hObject.transform.position.z) == z)
				return hObject;
		}

		return null;
	}

	static BrickWall StandingBrickAt(int x, int z)
	{
		GameObject hObject = FindAt("Bricks", x, z);
		if(hObject != null && hObject.GetComponent<BrickWall>().IsStanding())
			return hObject.GetComponent<BrickWall>();

		return null;
	}

	TankController OtherTankAt(int x, int z)
	{
		foreach(GameObject hObject in GameObject.FindGameObjectsWithTag("Tanks"))
		{
			TankController hTank = hObject.GetComponent<TankController>();
			if(hTank.iTank != iTank && !hTank.bDestroyed && hTank.iX == x && hTank.iZ == z)
				return hTank;
		}

		return null;
	}
}
