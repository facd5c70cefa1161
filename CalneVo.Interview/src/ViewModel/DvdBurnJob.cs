using System.Threading;

using CalneVo.Interview.DVD;

namespace CalneVo.Interview.ViewModel
{
	#region refactored out classes
	/// <summary>
	/// An object that keeps track of a DVD burn job. This enables us to continue burning, skip, or cancel the DVD burn depending on
	/// what the user tells us to do.
	/// </summary>
	internal abstract class DVDBurnJob
	{
		protected CancellationTokenSource canceller;
		protected DVDBurnJob(CancellationTokenSource canceller)
		{
			this.canceller = canceller;
		}

		public virtual void CancelBurn()
		{
			this.canceller.Cancel();
		}
		public virtual void SkipDisc()
		{
			//by default a disc cannot be skipped; only the ability to cancel exists.
		}
		public abstract void ResumeBurn();
	}

	internal class AuthoredDVDBurnJob : DVDBurnJob
	{
		private IAuthoredDVDCreator2 dvdCreator;
		/// <summary>
		/// The AuthoredDVDBurnJob keeps track of the way authored DVDs are being burned.
		/// </summary>
		/// <param name="dvdCreator"></param>
		/// <param name="cancel"></param>
		public AuthoredDVDBurnJob(IAuthoredDVDCreator2 dvdCreator, CancellationTokenSource cancel)
			: base(cancel)
		{
			this.dvdCreator = dvdCreator;
		}
		public override void ResumeBurn()
		{
			// A null argument is passed to resume with no extra input.
			this.dvdCreator.ResumeAuthorAndBurnAsync(null);
		}

		public override void CancelBurn()
		{
			// Cancelling alone would leave a paused burn waiting, so the burn is resumed to let it
			// see the cancelled token and stop.
			base.CancelBurn();
			this.ResumeBurn();
		}

		public override void SkipDisc()
		{
			this.dvdCreator.SkipDisc();
		}
	}
	/// <summary>
	/// The DataDVDBurnJob object manages a thread which burns DVD data discs on the InterviewRoom. This object will be used in conjunction
	/// with a INotifier object, which is used to display DVD Burning status to the user.
	/// </summary>
	internal class DataDVDBurnJob : DVDBurnJob
	{
		private DataDiscCreator dvdCreator;
		#region ctor
		/// <summary>
		/// Create with data disc creator.
		/// </summary>
		/// <param name="dvdCreator"></param>
		/// <param name="cancel"></param>
		public DataDVDBurnJob(DataDiscCreator dvdCreator, CancellationTokenSource cancel)
			: base(cancel)
		{
			this.dvdCreator = dvdCreator;
		}
		#endregion

		/// <summary>
		/// Continue a suspended burn
		/// </summary>
		public override void ResumeBurn()
		{
			this.dvdCreator.ResumeBurn();
		}

    public override void CancelBurn()
    {
      // Same order as the authored job: signal cancel first, then resume so the suspended burn can
      // notice it.
      base.CancelBurn();
      this.ResumeBurn();
    }
	}
	#endregion
}
