/*
 * Shows chat and info messages as a line of text objects that scroll right across the screen.
 * Start seeds a welcome message and enables scrolling after half a second. Update then moves every
 * message and destroys those that have gone past the right side. Whenever the newest message has
 * moved clear of ChatStartTarget, Update adds the next info line. Received chats are queued,
 * parsed one per frame and passed to OnChat, which builds and places each message.
 */
using UnityEngine;
using UnityEngine.UI;
using System.Collections;
using System.Collections.Generic;

public class ChatManager : MonoBehaviour
{	
	bool bWorking = false;
	/// <summary>
	/// On-screen messages, oldest first; the newest is always last, which both placement checks
	/// depend on.
	/// </summary>
	List<RectTransform> ChatTexts;
	
	List<string> sReceivedChats;
	
	int iTeam;
	string[] sInfos;
	int iInfoIterator;
			
	Transform ChatStartTarget;
	
	Sprite[] RankSprites;
	
	void Start()
	{
		ChatTexts = new List<RectTransform>();
		sReceivedChats = new List<string>();
		ChatStartTarget = transform.FindChild( "ChatStartTarget" ).GetComponent<Transform>();		
		iTeam = PlayerPrefs.GetInt( "team" );		
		RankSprites = Resources.LoadAll<Sprite>( "Textures/Ranks01" );
		
		sInfos = new string[3];
		sInfos[0] = "total democracy victories: 0";
		sInfos[1] = "total freedom victories: 0";
		sInfos[2] = "total games played: 0";
		iInfoIterator = 0;
		
		OnChat ( "welcome to democracy vs freedom!" );
		
		StartCoroutine( "StartChat" );
	}
	
	/// <summary>
	/// Only affects info lines created after the call; messages already shown keep their text.
	/// </summary>
	public void SetStats( int tank_1_victories, int tank_2_victories, int games )
	{
		sInfos[0] = "total democracy victories: " + tank_1_victories;
		sInfos[1] = "total freedom victories: " + tank_2_victories;
		sInfos[2] = "total games played: " + games;
	}
	
	void Update()
	{
		if ( bWorking )
		{
			RectTransform toErase = null;
			foreach ( RectTransform rt in ChatTexts )
			{			
				Vector3 temp = rt.localPosition;
				// Moves at 100 units per second until x minus 0.4762 of the width passes 1200.
				if ( rt.localPosition.x - rt.rect.width * .4762f < 1200 )
				{
					temp.x += Time.deltaTime * 100;
					rt.localPosition = temp;
				}
				else
				{
					toErase = rt;
				}
			}
			
			// Removal waits until after the loop, since changing the list during foreach throws;
			// if several messages finish in one frame, only the last is removed and the rest go in
			// later frames.
			if ( toErase != null )
			{
				ChatTexts.Remove( toErase );
				Destroy( toErase.gameObject );
			}
			
			//infos
			if ( ChatTexts.Count > 0 )
			{
				RectTransform latest = ChatTexts[ ChatTexts.Count - 1];
				Vector3 pos = latest.localPosition;
				pos.x = latest.localPosition.x - latest.rect.width * .4762f;
				// Once the newest message has cleared the start point, an info line fills the gap,
				// cycling 0, 1, 2, 0.
				if ( pos.x > ChatStartTarget.localPosition.x )
				{
					OnChat( sInfos[ iInfoIterator ] );
					iInfoIterator = ( iInfoIterator + 1 ) % sInfos.Length;
				}
			}
		}
		
		// Only one queued chat is handled per frame.
		if ( sReceivedChats.Count > 0 )
		{
			string mes = sReceivedChats[0];
			sReceivedChats.RemoveAt( 0 );
			// Messages must be "rank:name:text"; a non-numeric rank or fewer than three parts
			// drops the message. Colons in the text stay part of it.
			string[] mes_parts = mes == null ? new string[0] : mes.Split( new char[] { ':' }, 3 );
			int rank;
			if ( mes_parts.Length >= 3 && int.TryParse( mes_parts[0], out rank ) )
			{
				OnChat( rank, mes_parts[1], mes_parts[2] );
			}
		}
	}
	
	public void OnChat( string text )
	{
		OnChat( 0, string.Empty, text );
	}
	
	public void OnReceiveChat( string message )
	{
		// Chats arriving while ten or more messages are on screen are discarded, not delayed.
		if ( ChatTexts.Count < 10 )
		{
			sReceivedChats.Add( message );
		}
	}
	
	public void OnChat( int player_rank, string player_name, string text )
	{
		GameObject go = ( GameObject )Instantiate( Resources.Load( "ChatMessage" , typeof( GameObject ) ) );		
		Text message = go.GetComponent<Text>();
		RectTransform rt = go.GetComponent<RectTransform>();
		
		float offset_adjust = 0;
		if ( player_rank > 0 )
		{
			if ( iTeam == 1 )
			{
				player_name = "<color=#8791bd>" + player_name + "</color>";
			} else if ( iTeam == 2 )
			{
				player_name = "<color=#d98c8a>" + player_name + "</color>";
			}		
			text = "     " + player_name + ":  " + text;
			offset_adjust = -5;
			// Rank 1 uses sprite 0, and rank 12 clamps to sprite 9.
			go.GetComponentInChildren<Image>().overrideSprite = RankSprites[ Mathf.Clamp( player_rank - 1 , 0 , 9 ) ];
		}
		else
		{
			text = "  " + text;
			go.GetComponentInChildren<Image>().enabled = false;
		}	
		
		string add = string.Empty;
		if ( iTeam == 1 )
		{
			add = "<color=#b75f5e>  ///</color>";
		} else if ( iTeam == 2 )
		{
			add = "<color=#ffd93f>  ///</color>";
		}
		
		message.text = text + add;
		rt.SetParent( base.gameObject.transform , false );		
		rt.localPosition = ChatStartTarget.localPosition;
		
		if ( ChatTexts.Count > 0 )
		{
			RectTransform latest = ChatTexts[ ChatTexts.Count - 1];
			Vector3 pos = latest.localPosition;
			pos.x = latest.localPosition.x - latest.rect.width * .4762f;
			// If the newest message still overlaps the start point, the new one is placed behind
			// it instead, shifted 5 further left for ranked players.
			if ( pos.x < ChatStartTarget.localPosition.x )
			{
				pos.x += offset_adjust;
				rt.localPosition = pos;
			}
		}
		ChatTexts.Add( rt );
	}
	
	IEnumerator StartChat()
	{
		yield return new WaitForSeconds( .5f );
		bWorking = true;
	}
}
