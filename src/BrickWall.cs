using UnityEngine;

/// <summary>
/// A brick of the map, named "Brick n". A hidden brick stays active, so GameObject.Find still
/// finds it, but it neither blocks nor stops shots.
/// </summary>
public class BrickWall : MonoBehaviour
{
	private bool										bHidden = false;

	public bool IsStanding()
	{
		return !bHidden;
	}

	public void OnHide()
	{
		bHidden = true;
		GetComponent<MeshRenderer>().enabled = false;
	}

	public void OnShow()
	{
		bHidden = false;
		GetComponent<MeshRenderer>().enabled = true;
	}

	public void OnHit()
	{
		OnHide();

		GameplayManager.instance.OnBrickDestroyed(int.Parse(name.Substring("Brick ".Length)));
	}
}
