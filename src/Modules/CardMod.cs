/*
 * Mirrors the CardInfoSearch JSON reply: totalMatches and a list of CardInfo entries, each holding
 * only cardNo.
 */
using System.Collections.Generic;

namespace ObreTia.Modules.CardMod
{
    public class CardSearch
    {
        public CardInfoSearch CardInfoSearch { get; set; }
    }

    public class CardInfoSearch
    {
        public int totalMatches { get; set; }
        public List<CardInfo> CardInfo { get; set; }
    }

    public class CardInfo
    {
        public string cardNo { get; set; }
    }
}
