/*
 * Runs timed, multi-step UI animations. Start queues Render on the thread pool, which paces steps
 * by measured elapsed time and marshals each Step and the final CompleteNow onto the control's
 * thread with Invoke, then raises EffectComplete there. Each step runs with the owning form's
 * window updates locked. Child effects are stepped and completed along with their parent.
 */
using System;
using System.Collections;
using System.Threading;
using System.Drawing;
using System.Windows.Forms;

using Microsoft.ApplicationBlocks.ExceptionManagement;

namespace CalleLix.ZALDETOR.Forms {
  public class VisualEffectEventArgs : EventArgs {
    public int StepsTaken;
    public int TimeTaken;
    public Control c;
    public VisualEffectEventArgs() { }
  }

  public abstract class VisualEffectBase {
    private delegate void DelegateStep(int StepNum,int EstStepsLeft);

    protected readonly Control c;
    private readonly Control cForm;
    protected readonly int tcDuration;
    protected readonly int StepsMax;
    public Object UserData;
    public VisualEffectEventHandler EffectComplete;
    private readonly DelegateStep dStep;
    private readonly Stuff.DelegateParams0 dCompleteNow;
    /// <summary>
    /// Children are driven by this effect's Step and CompleteNow calls rather than started on their
    /// own.
    /// </summary>
    public readonly ArrayList Children=new ArrayList();
    public int MandatorySleep;

    public VisualEffectBase(Control c,int tcDuration,int stepsMax,VisualEffectEventHandler ehEffectComplete) {
      this.c=c;
      cForm=GUIStuff.GetForm(c);
      this.tcDuration=tcDuration;
      // With stepsMax -1 the step count comes from the duration: 1000 ms gives 10 steps, and
      // MandatorySleep becomes 1000/10/4 = 25 ms.
      this.StepsMax=(stepsMax>-1)?stepsMax:(tcDuration/100);
      if(null!=ehEffectComplete )
        EffectComplete+=ehEffectComplete;
      dCompleteNow = new Stuff.DelegateParams0(CompleteNowShim);
      dStep=new DelegateStep(StepShim);
      MandatorySleep=(0<StepsMax)?this.tcDuration/StepsMax/4:0;
    }


    public void Start() {
      ThreadPool.QueueUserWorkItem(new WaitCallback(Render));
    }

    protected virtual void Render(Object state) {
      int timeout=-1,tcStart,tcEnd,tcTotal;
      tcStart=Environment.TickCount;
      int i=0;
      int StepsLeft;
      int SleepMs;

      for(;;) {
        tcEnd=Environment.TickCount;
        tcTotal=tcDuration-(tcEnd-tcStart);
        // The loop ends once the duration has passed or one step short of StepsMax; CompleteNow
        // then sets the final state. StepsMax 0 completes on the first pass.
        if(tcEnd>(tcStart+tcDuration)||(i>=(StepsMax-1))) {
          c.Invoke(dCompleteNow);
          break;
        }
        StepsLeft=StepsMax-i;
        SleepMs=100;
        if(0<i) {
          // timeout is the cost of the previous pass. With 890 ms left and a 110 ms pass,
          // StepsLeft drops to 8 and the sleep is 890/8-110 = 1, which MandatorySleep raises to
          // 25.
          StepsLeft=Math.Max(1,Math.Min(StepsLeft,(tcTotal/timeout)));
          SleepMs=(tcTotal/StepsLeft)-timeout;
        }
        SleepMs=Math.Max(0,SleepMs);
        c.Invoke(dStep,new Object[] {i,Math.Max(1,StepsLeft)});
        Thread.Sleep(Math.Max(SleepMs,MandatorySleep));
        timeout=Math.Max(1,Environment.TickCount-tcEnd);
        i++;
      }
      VisualEffectEventArgs vea=new VisualEffectEventArgs();
      vea.TimeTaken=Environment.TickCount-tcStart;
      vea.StepsTaken=i;
      vea.c=c;
      vea.c.Invoke(new Stuff.DelegateParams1(OnEffectComplete),new Object[] {vea});
    }

    private void StepShim(int StepNum,int EstStepsLeft) {
      if(null!=cForm) {
        // LockWindowUpdate freezes the form's painting for the step, and finally always releases
        // it, even if Step throws.
        Win32.LockWindowUpdate(cForm.Handle);
      }
      try {
        Step(StepNum,EstStepsLeft);
      }
      finally {
        if(null!=cForm) {
          Win32.LockWindowUpdate(System.IntPtr.Zero);
        }
      }
    }

    protected virtual void Step(int StepNum,int EstStepsLeft) {
      foreach(VisualEffectBase t in Children) {
        t.Step(StepNum,EstStepsLeft);
      }
    }

    protected virtual void CompleteNow() {
      foreach(VisualEffectBase t in Children) {
        t.CompleteNow();
      }
    }

    private void CompleteNowShim() {
      if(null!=cForm) {
        Win32.LockWindowUpdate(cForm.Handle);
      }
      try {
        CompleteNow();
      }
      finally {
        if(null!=cForm) {
          Win32.LockWindowUpdate(System.IntPtr.Zero);
        }
      }
    }

    private void OnEffectComplete(Object state) {
      OnEffectComplete((VisualEffectEventArgs)state);
    }

    protected virtual void OnEffectComplete(VisualEffectEventArgs e) {
      if(null!=EffectComplete) {
        try {
          EffectComplete(this,e);
        }
        catch(Exception ex) {
          // Handler exceptions are published, not rethrown, so they do not escape the Invoke call
          // on the UI thread.
          ExceptionManager.Publish(ex);
        }
      }
    }
  }

  public class VisualEffectNone : VisualEffectBase {
    /// <summary>
    /// Zero steps makes Render complete at once, and CompleteNow then sleeps for the duration on
    /// the UI thread.
    /// </summary>
    public VisualEffectNone(Control c,int tcDuration,VisualEffectEventHandler ehEffectComplete) : base(c,tcDuration,0,ehEffectComplete) {}
    protected override void CompleteNow() {
      base.CompleteNow();
      if(0<tcDuration) {
        System.Threading.Thread.Sleep(tcDuration);
      }
    }
  }

  /*Simple resize effect - use as child anywhere*/
  public class VisualEffectsResize : VisualEffectBase {
    readonly Size sStart,sStop;
    readonly Point pStart,pStop;
    readonly DockStyle dStop;
    public VisualEffectsResize(Control c,int tcDuration,int StepsMax,VisualEffectEventHandler ehEffectComplete,Size sStart,Size sStop,Point pStart,Point pStop,DockStyle dStop) : base(c,tcDuration,StepsMax,ehEffectComplete) {
      this.sStart=sStart;
      this.sStop=sStop;
      this.pStart=pStart;
      this.pStop=pStop;
      this.dStop=dStop;
      // Undocking first lets Location and Size take effect; the control starts at its start bounds
      // on top.
      c.Dock=DockStyle.None;
      c.Location=pStart;
      c.Size=sStart;
      c.BringToFront();
    }

    /// <summary>
    /// Snaps to the exact target bounds and restores docking, covering any remainder the integer
    /// steps left.
    /// </summary>
    protected override void CompleteNow() {
      base.CompleteNow();
      c.Location=pStop;
      c.Size=sStop;
      c.Dock=dStop;
    }

    protected override void Step(int StepNum, int EstStepsLeft) {
      base.Step(StepNum, EstStepsLeft);
      //Move pixel amounts for complete redraw
      int dX = (pStop.X-c.Location.X)/EstStepsLeft;
      int dY = (pStop.Y-c.Location.Y)/EstStepsLeft;
      c.Location=new Point(c.Location.X+dX,c.Location.Y+dY);
      dX = (sStop.Width-c.Width)/EstStepsLeft;
      dY = (sStop.Height-c.Height)/EstStepsLeft;
      c.Size=new Size(c.Width+dX,c.Height+dY);
    }
  }
}
