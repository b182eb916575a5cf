// Stand-in for the RepoCasino mod (y_meny_IJJu3a.Casino): its blackjack table, whose reset at the
// end of a hand hides the dealt cards and forgets them.
using System.Collections.Generic;
using BepInEx;
using Photon.Pun;
using UnityEngine;

namespace RepoCasino
{
    [BepInPlugin("y_meny_IJJu3a.Casino", "RepoCasino", "1.0.0")]
    public class CasinoPlugin : BaseUnityPlugin { }

    public class CardSpawn : MonoBehaviour
    {
        public List<Transform> Cards = new List<Transform>();

        [PunRPC]
        public void ResetRpc()
        {
            foreach (var card in Cards) card.gameObject.SetActive(false);
            Cards.Clear();
        }
    }
}
