namespace Prinetia.Helpers;

/// <summary>
/// One page of records with the total number of records that matched.
/// </summary>
public class PageableResponse<T>
{
    public long Count { get; set; }
    public List<T> Models { get; set; } = [];
}
