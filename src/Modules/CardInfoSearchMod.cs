namespace ObreTia.Modules.CardInfoSearchMod
{
    /// <summary>The card search reply, read as CardMod.CardSearch.</summary>
    public class Root : CardMod.CardSearch
    {
    }
}
