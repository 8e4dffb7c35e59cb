namespace Photo2Cloud.BL.Contracts
{
    /// <summary>
    /// Shown code treats an Account ID of 0 as not yet stored.
    /// </summary>
    public interface IBusinessEntity
    {
        int ID { get; set; }
    }
}
