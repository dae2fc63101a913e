/*
 * Counts amounts over a sliding window of Environment.TickCount milliseconds split into
 * fixed-width bins. Sample adds to the bin the current tick maps to, clearing it first when its
 * last write is older than one bin width. Amt sums every other bin touched within the window, and
 * Rate, PureRate and RateMax derive from that sum.
 */
using System;

namespace CalleLix.ZALDETOR
{
	/// <summary>
	/// Sum rate over the time interval. (eg. 12F 1second bins over 3 seconds will show you 
	/// the average number of items flowing over the last  2 seconds)
	/// </summary>
	public class DataRate
	{
		readonly uint tcTimeSpan;
		readonly uint tcPerBin;
		Bin[] bins;
		public bool TrackMaxRate;
		public long AmtTot;

		public static long ItemsPerSecond(long Items, int ticks)
		{
			return ticks==0 ? 0 : Items*1000/ticks;
		}

		public DataRate(uint tcTimeSpan, uint Bins) : this(tcTimeSpan,Bins,false)
		{
	  }

  	long RateMax_p=0;

		public DataRate(uint tcTimeSpan,uint Bins,bool TrackMaxRate)
		{
			if (Bins<1)  throw new ArgumentException("DataRate() There must be at least 1 bin");
			this.TrackMaxRate=TrackMaxRate;
			this.tcTimeSpan=tcTimeSpan;
			tcPerBin=(uint) (tcTimeSpan/Bins);
			if (tcPerBin<1) throw new ZaldetorException(String.Format("DataRate() tcPerBin<1={0}",tcPerBin));
			// Example: tcTimeSpan 3000 and 3 bins give 1000 ticks per bin and 4 slots; the extra
			// slot is the one being filled, which Amt leaves out.
			bins=new Bin[Bins+1];
			for (int i=bins.Length-1;i>=0;--i) bins[i]=new Bin();
		}

		public void Sample(long Amt)
		{
			int tc=Environment.TickCount;
			Bin bin=GetBin(tc);
			if (bin.tcLast<tc-(long)tcPerBin)
			{
				bin.Val=0;
				// Before a stale bin is reused, the current windowed rate is folded into the
				// running maximum.
				if (TrackMaxRate) RateMax_p=Math.Max(Rate,RateMax_p);
			}
			bin.tcLast=tc;
			bin.Val+=Amt;
			AmtTot+=Amt;
		}

		public override string ToString()
		{
			return SimplePersist.ToString(this,true,new string[]{"Amt","AmtTot","Rate","PureRate","RateMax"});
		}

		Bin GetBin(int tc)
		{
			// Tick 5500 with 1000 ticks per bin maps to slot 5 % 4 = 1.
			int iBin= (int) (((uint)tc/ tcPerBin) % (uint)bins.Length);
			return bins[iBin];
		}

		class Bin
		{
			public int tcLast=0;
			public long Val=0;
		}

		public long Amt
		{
			get
			{
				long AmtTot=0;
				int tc=Environment.TickCount;
				Bin bin=GetBin(tc);
				foreach (Bin bFind in bins)
				{
					if (bFind!=bin && bFind.tcLast>=tc-(long)tcTimeSpan) AmtTot+=bFind.Val;
				}
				return AmtTot;
			}
		}

		public double PureRate
		{
			get
			{
				return (double)Amt/tcTimeSpan;
			}
		}

	  public long Rate
	  {
		  get 
		  {
			  return Amt/(tcTimeSpan/1000);
		  }
	  }
		public long RateMax
		{
			get 
			{
				return TrackMaxRate ? RateMax_p : -1;
			}
		}

	}
}
