namespace ObreTia.Modules.EmpDelResMesMod
{
    /// <summary>The terminal's status reply to a change.</summary>
    public class Root
    {
        public string subStatusCode { get; set; }
    }
}
