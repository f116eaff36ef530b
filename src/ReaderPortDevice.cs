/// <summary>
/// Plain mutable holder of two strings and a ready flag, without behavior or validation.
/// </summary>
internal sealed class ReaderPortDevice
{
  public string Key;
  public string Adapter;
  public bool Ready;
}
