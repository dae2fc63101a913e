/*
 * Loads the search categories once, in the static constructor, from the embedded SearchTypes.csv.
 * Each line gives a name, a MIME expression and a media type parsed case-insensitively, which
 * falls back to None when it does not parse. Lines that throw while being read are skipped, and
 * the rest stay in file order.
 */
using CalleLix.Swapper.P2PStack.Extensions;

namespace CalleLix.Swapper.Swapper
{
  public sealed class SearchType
  {
    public readonly ExtensionDataMediaType.MediaTypes MediaType;
    public readonly string Name;
    public readonly string MimeExpression;
    public static readonly SearchType[] SearchTypes;

    private SearchType(System.Collections.IList line)
    {
      Name = (string)line[0];
      MimeExpression = (string)line[1];
      MediaType = (ExtensionDataMediaType.MediaTypes)ZALDETOR.Stuff.ParseEnum(typeof(ExtensionDataMediaType.MediaTypes), (string)line[2], true, ExtensionDataMediaType.MediaTypes.None);
    }

    static SearchType()
    {
      string s = App.GetEmbeddedResourceAsString("SearchTypes.csv");
      var l = new System.Collections.ArrayList();
      foreach (
        System.Collections.IList line
      in
        ZALDETOR.CSV.ParseText(s)
      )
      {
        try
        {
          l.Add(new SearchType(line));
        }
        catch (System.Exception)
        {
        }
      }
      SearchTypes = Collection2Array(l);
    }
    /// <summary>
    /// Copies any collection into a SearchType[]; an element of another type throws
    /// InvalidCastException.
    /// </summary>
    public static SearchType[] Collection2Array(System.Collections.ICollection col)
    {
      return (SearchType[])new System.Collections.ArrayList(col).ToArray(typeof(SearchType));
    }
  }
}
