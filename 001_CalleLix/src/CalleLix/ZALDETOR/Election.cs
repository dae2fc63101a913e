/*
 * Counts ballots and reports one winning ballot per office. Ballot equality uses Office and Name
 * only, so ballots differing only in Candidate are counted together by stats. ClosePolls sorts the
 * tallies by office and then count, both ascending, and walks them backward so that the first
 * ballot seen for each office has the highest count.
 */
using System;
using System.Collections;

namespace CalleLix.ZALDETOR
{
  public class Election
  {
    public class Ballot
    {
      public readonly IComparable Office;
      public readonly object Name;
      public readonly object Candidate;

      public Ballot(IComparable Office, object Name, object Candidate)
      {
        this.Office=Office;
        this.Name=Name;
        this.Candidate=Candidate;
      }
      /// <summary>
      /// Hash and Equals agree on Office and Name; Candidate is ignored by both.
      /// </summary>
      public override int GetHashCode()
      {
        return Office.GetHashCode() ^ Name.GetHashCode();
      }
      public override bool Equals(object o)
      {
        Ballot b=(Ballot)o;
        return Office.Equals(b.Office) && Name.Equals(b.Name);
      }
    }

    private sealed class BallotComparer : IComparer
    {
      private BallotComparer() {}
      /// <summary>
      /// Entries must be DictionaryEntry with a Ballot key and a Stats.Stat value. Ties on office
      /// fall back to comparing the counts.
      /// </summary>
      public int Compare(object o1, object o2)
      {
        DictionaryEntry de1=(DictionaryEntry)o1;
        DictionaryEntry de2=(DictionaryEntry)o2;
        Ballot b1=(Ballot)de1.Key;
        Ballot b2=(Ballot)de2.Key;

        int r=b1.Office.CompareTo(b2.Office);
        if (r==0)
        {
          Stats.Stat s1=(Stats.Stat)de1.Value;
          Stats.Stat s2=(Stats.Stat)de2.Value;
          r=s1.Val.CompareTo(s2.Val);
        }
        return r;
      }

      public static readonly IComparer Instance = new BallotComparer();
    }


    Stats stats=new Stats();
    public void PunchChad(Ballot b)
    {
      stats.Increment(b);
    }
    public ICollection ClosePolls()
    {
      ArrayList al=new ArrayList();
      foreach (DictionaryEntry de in stats)
      {
        al.Add(de);
      }
      // ArrayList.Sort is not stable, so when two ballots for one office have equal counts, which
      // one wins is not fixed.
      al.Sort(BallotComparer.Instance);

      ArrayList r=new ArrayList();
      Ballot b=null;
      for (int i=al.Count-1; i>=0; i--)
      {
        DictionaryEntry de=(DictionaryEntry)al[i];
        Ballot b2=(Ballot)de.Key;
        // Walking from the end, the first ballot of each office is its highest count; later
        // ballots of the same office are skipped.
        if (b==null || !b.Office.Equals(b2.Office))
        {
          r.Add(b2);
          b=b2;
        }
      }
      return r;
    }
  }
}
