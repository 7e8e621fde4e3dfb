/*
 * OpenSocket replaces any connection and starts a background thread that queues each received
 * line, tagged with its client, and then a null marker when the stream ends. Update drains that
 * queue on the main thread, skips entries from any client but the current one, and OnLine
 * dispatches each line by its first field and by the loaded scene (1 the menu, 2 gameplay). The
 * Send methods each write one flushed line and do nothing while there is no connection.
 */
using UnityEngine;
using System.Collections.Generic;
using System.IO;
using System.Net.Sockets;
using System.Threading;

/// <summary>
/// The game server's client, kept across scenes. Lines of the form "kind|field|field..." are read
/// on a thread and handed on in Update, in order, to the scene's GameplayManager or MenuInterface.
/// </summary>
public class NetworkManager : MonoBehaviour
{
	public string										sHost = "127.0.0.1";
	public int											iPort = 7777;

	private TcpClient									hClient;
	private StreamWriter								hWriter;
	/// <summary>
	/// The reader thread enqueues and Update dequeues, so each access takes the lock.
	/// </summary>
	private Queue<KeyValuePair<TcpClient, string>>		hLines = new Queue<KeyValuePair<TcpClient, string>>();

	static NetworkManager								_instance;

	public static NetworkManager instance
	{
		get
		{
			if(_instance == null)
				_instance = FindObjectOfType<NetworkManager>();

			return _instance;
		}
	}

	public void OpenSocket()
	{
		// Closing first ends the old reader thread. Its end marker no longer matches hClient, so
		// Update drops it.
		OnDisconnect();

		try
		{
			// This constructor connects before it returns. If it fails, hClient stays null and
			// every Send is skipped.
			hClient = new TcpClient(sHost, iPort);
			hWriter = new StreamWriter(hClient.GetStream());
			hWriter.AutoFlush = true;

			Thread hReader = new Thread(ReadLines);
			hReader.IsBackground = true;
			// The thread gets its client as an argument, so it goes on tagging lines with its own
			// connection after hClient is replaced.
			hReader.Start(hClient);
		}
		catch(SocketException e)
		{
			hClient = null;
			print("cannot reach the game server at " + sHost + ":" + iPort + ": " + e.Message);
		}
	}

	/// <summary>
	/// Runs on the reader thread; a null line marks the end of that connection.
	/// </summary>
	void ReadLines(object client)
	{
		TcpClient hReadClient = (TcpClient) client;
		try
		{
			StreamReader hReader = new StreamReader(hReadClient.GetStream());
			string sLine;
			while((sLine = hReader.ReadLine()) != null)
			{
				lock(hLines)
					hLines.Enqueue(new KeyValuePair<TcpClient, string>(hReadClient, sLine));
			}
		}
		catch(IOException) { }
		catch(System.ObjectDisposedException) { }

		// Queued after a normal end and after a caught IO or disposal error alike, so such a
		// reader leaves one end marker.
		lock(hLines)
			hLines.Enqueue(new KeyValuePair<TcpClient, string>(hReadClient, null));
	}

	public void OnDisconnect()
	{
		if(hClient != null)
			hClient.Close();

		// With the field cleared, the closed connection's remaining lines and its end marker are
		// dropped, so a deliberate close never reaches OnGameDisconnected.
		hClient = null;
	}

	void Send(string sLine)
	{
		if(hClient == null)
			return;

		try
		{
			hWriter.WriteLine(sLine);
		}
		catch(IOException) { }
	}

	public void OnRequestLevel()
	{
		Send("level");
	}

	public void OnConnectToLevel()
	{
		// The rank comes from GameplayManager, so this is only meant for the Gameplay scene.
		Send("join|" + PlayerPrefs.GetInt("team") + "|" + PlayerPrefs.GetString("player_name") + "|" + GameplayManager.instance.GetPlayerRank());
	}

	public void OnGetGameInfo()
	{
		Send("info");
	}

	public void OnGetRankings()
	{
		Send("rankings");
	}

	public void OnSendOrder(int iTeam, int iTurn, int iOrder, int iRank, int iScore)
	{
		Send("order|" + iTeam + "|" + iTurn + "|" + iOrder + "|" + iRank + "|" + iScore);
	}

	public void OnSendEnvironment(int iTurn, string sEnvironment)
	{
		Send("env|" + iTurn + "|" + sEnvironment);
	}

	public void OnChat(int iTeam, int iRank, string sName, string sText)
	{
		Send("chat|" + iTeam + "|" + iRank + "|" + sName + "|" + sText);
	}

	public void OnChangeName(string sName)
	{
		Send("name|" + sName);
	}

	void Update()
	{
		while(true)
		{
			KeyValuePair<TcpClient, string> hLine;
			lock(hLines)
			{
				// Every queued line is handled in this frame, in the order it arrived.
				if(hLines.Count == 0)
					return;

				hLine = hLines.Dequeue();
			}

			// lines of a connection that was closed or replaced are dropped
			if(hLine.Key != hClient)
				continue;

			if(hLine.Value == null)
			{
				hClient = null;
				print("the game server closed the connection");

				if(Application.loadedLevel == 2)
					GameplayManager.instance.OnGameDisconnected();
			}
			else
			{
				try
				{
					// A missing field raises IndexOutOfRangeException and a bad number raises
					// FormatException. Either drops only that line, and draining goes on.
					OnLine(hLine.Value.Split('|'));
				}
				catch(System.Exception e) when(e is System.FormatException || e is System.IndexOutOfRangeException)
				{
					print("dropped a malformed line from the server: " + hLine.Value);
				}
			}
		}
	}

	void OnLine(string[] p)
	{
		// "granted" loads Gameplay whatever scene is open, before the scene checks below.
		if(p[0] == "granted")
		{
			Application.LoadLevel("Gameplay");
			return;
		}

		// In the menu only "info" and "rankings" are used. Every line is ignored outside scenes 1
		// and 2.
		if(Application.loadedLevel == 1)
		{
			MenuInterface hMenu = FindObjectOfType<MenuInterface>();

			if(p[0] == "info")
				hMenu.SetStats(int.Parse(p[1]), int.Parse(p[2]), int.Parse(p[3]), int.Parse(p[4]), int.Parse(p[5]));
			else if(p[0] == "rankings")
				hMenu.SetRankings(int.Parse(p[1]), int.Parse(p[2]), ParseRanking(p[3]), ParseRanking(p[4]));

			return;
		}

		if(Application.loadedLevel != 2)
			return;

		GameplayManager hGame = GameplayManager.instance;

		if(p[0] == "turn")
		{
			hGame.OnSetTurn(int.Parse(p[1]), int.Parse(p[2]), int.Parse(p[3]), int.Parse(p[4]), int.Parse(p[5]));
			hGame.LaunchTurnText();
		}
		else if(p[0] == "moderator")
		{
			hGame.OnSetModerator(int.Parse(p[1]));
		}
		else if(p[0] == "votes")
		{
			hGame.OnRefreshVotes(int.Parse(p[1]), int.Parse(p[2]), int.Parse(p[3]), int.Parse(p[4]), int.Parse(p[5]), int.Parse(p[6]), int.Parse(p[7]), int.Parse(p[8]));
		}
		else if(p[0] == "orders")
		{
			hGame.OnTankOrders(int.Parse(p[1]), int.Parse(p[2]));
		}
		else if(p[0] == "env")
		{
			// "x,z,yaw,respawn/x,z,yaw,respawn/bricks/score,state", one digit a brick
			string[] hParts = p[1].Split('/');
			// Example "3,4,90,0/5,2,270,1/0110/40,0": tank 1 at x 3, z 4, yaw 90, respawn 0;
			// bricks 0, 1, 1, 0; score 40, state 0.
			string[] hTank1 = hParts[0].Split(',');
			string[] hTank2 = hParts[1].Split(',');
			string[] hScore = hParts[3].Split(',');

			int[] hBricks = new int[hParts[2].Length];
			for(int n = 0; n < hBricks.Length; ++n)
				hBricks[n] = int.Parse(hParts[2].Substring(n, 1));

			hGame.OnSetLevel(int.Parse(hTank1[0]), int.Parse(hTank1[1]), int.Parse(hTank1[2]), int.Parse(hTank1[3]),
				int.Parse(hTank2[0]), int.Parse(hTank2[1]), int.Parse(hTank2[2]), int.Parse(hTank2[3]),
				hBricks, int.Parse(hScore[0]), int.Parse(hScore[1]));
		}
		else if(p[0] == "level")
		{
			hGame.OnSetLevelNumber(int.Parse(p[1]));
		}
		else if(p[0] == "info")
		{
			// Gameplay reads four numbers here, where the menu reads five.
			hGame.SetStats(int.Parse(p[1]), int.Parse(p[2]), int.Parse(p[3]), int.Parse(p[4]));
		}
		else if(p[0] == "rankings")
		{
			hGame.SetRankings(int.Parse(p[1]), int.Parse(p[2]), ParseRanking(p[3]), ParseRanking(p[4]));
		}
		else if(p[0] == "chat")
		{
			hGame.OnReceiveChat(p[1]);
		}
	}

	/// <summary>
	/// "name,rank;name,rank;..." into rows of {name, rank}; "x" names an empty row.
	/// </summary>
	string[,] ParseRanking(string sRanking)
	{
		// Example "Guest,3;x,0" gives rows {Guest, 3} and {x, 0}. A row without a comma throws,
		// and Update drops the line.
		string[] hRows = sRanking.Split(';');
		string[,] hRanking = new string[hRows.Length, 2];

		for(int n = 0; n < hRows.Length; ++n)
		{
			string[] hRow = hRows[n].Split(',');
			hRanking[n, 0] = hRow[0];
			hRanking[n, 1] = hRow[1];
		}

		return hRanking;
	}
}
