namespace OpenApiClientLib.Models.Orders
{
    /// <summary>
    /// How an open order is tied to others.
    /// </summary>
    public enum OpenOrderRelation { StandAlone, Oco, IfDoneMaster, IfDoneSlave, IfDoneSlaveOco }
}
