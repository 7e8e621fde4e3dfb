// Stand-in for the billing SDK's store. No purchase is ever paid: the game in the scene hears that
// it was cancelled. Only a test's own call (bPaid, visible to the tests alone) makes it pay.
using UnityEngine;

namespace Soomla.Store
{
	public class Store
	{
		static Store _instance;
		public static Store instance { get { return _instance ?? (_instance = new Store()); } }

		internal bool bPaid = false;

		public void Purchase10kPack() { Purchase("10k_pack"); }
		public void Purchase35kPack() { Purchase("35k_pack"); }
		public void Purchase150kPack() { Purchase("150k_pack"); }

		void Purchase(string itemId)
		{
			GameplayManager game = Object.FindObjectOfType<GameplayManager>();
			if(!bPaid)
			{
				MonoBehaviour.print("store: " + itemId + " not paid");
				if(game != null)
					game.OnExpPackCancelled();
				return;
			}
			MonoBehaviour.print("store: " + itemId + " paid");
			if(game != null)
				game.OnExpPackReceived(itemId);
			else
				Object.FindObjectOfType<MenuInterface>().OnExpPackReceived(itemId);
		}
	}
}
