/// <summary>
/// Mutable value type grouping four unsigned 32-bit fields, named A to D.
/// </summary>
internal struct ABCDStruct
{
    public uint A;
    public uint B;
    public uint C;
    public uint D;
}
