/*
 * Checks the gameplay chat ticker with no server. It shows a welcome line first, then cycles the
 * totals passed to SetStats within 12 s. Messages in team:name:text form are shown and malformed
 * ones are dropped. A ticker already holding ten messages takes no more.
 */
using System.Linq;
using UnityEngine;
using Xunit;

public class ChatTests : GameTest
{
	[Fact]
	public void TheTickerWelcomesThenCyclesTheStats()
	{
		OpenGameplay();
		Assert.Contains("welcome to democracy vs freedom!", TextsOf("ChatMessage").First());
		GameplayManager.instance.SetStats(3, 2, 4, 7);
		Run(12f);

		string[] ticker = TextsOf("ChatMessage");
		Assert.Contains(ticker, t => t.Contains("total democracy victories: 3"));
		Assert.Contains(ticker, t => t.Contains("total freedom victories: 2"));
		Assert.Contains(ticker, t => t.Contains("total games played: 6"));
		NoErrors();
	}

	[Fact]
	public void MalformedMessagesAreDroppedAndAFullTickerTakesNoMore()
	{
		OpenGameplay();
		foreach(string message in new[] { "nonsense", "x:Bob:hi", "2:Ann:hi:there" })
			GameplayManager.instance.OnReceiveChat(message);
		Run(0.2f);
		Assert.Single(TextsOf("Ann"));
		// Only the first two colons split a message, so the text hi:there stays whole.
		Assert.Contains("<color=#8791bd>Ann</color>:  hi:there<color", TextsOf("Ann")[0]);
		Assert.Empty(TextsOf("Bob"));

		for(int n = 0; n < 10; n++)
			GameplayManager.instance.OnReceiveChat("1:Mate" + n + ":go");
		Run(0.5f);
		GameplayManager.instance.OnReceiveChat("1:Late:dropped");
		Run(0.5f);
		Assert.Equal(10, TextsOf("Mate").Length);
		Assert.Empty(TextsOf("Late"));
	}
}
