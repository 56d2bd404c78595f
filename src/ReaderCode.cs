/// <summary>
/// Plain data holder for a name, title, two integer limits and a debt flag.
/// </summary>
public class ReaderCode
{
    public string Name { get; set; } = "";
    public string Title { get; set; }
    public int MaxHand { get; set; }
    public int MaxOrder { get; set; }
    public bool bDebt { get; set; }
}
