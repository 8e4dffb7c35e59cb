namespace Photo2Cloud.BL.Contracts
{
    /// <summary>
    /// An ID of 0 marks an entity that has not been stored yet.
    /// </summary>
    public interface IBusinessEntity
    {
        int ID { get; set; }
    }
}
