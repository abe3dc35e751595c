using System;
using System.ComponentModel;
using System.Linq;
using System.Runtime.CompilerServices;
using System.Workflow.ComponentModel;


namespace Brimerel.MethodEditor.DataProcessing.Engine
{
	/// <summary>
	/// Tracks one queued job: start and finish flags, cancelation, progress, output and the
	/// exception that ended it.
	/// </summary>
	internal class DataProcessorState : IDataProcessorState
	{
		//
		// Construction and destruction
		//

		/// <summary> Creates a data processor and save its state. </summary>
		/// <param name='processor'> The processor that can process the data. </param>
		/// <param name='input'> The data to be processed. </param>
		internal DataProcessorState(IDataProcessor processor, object input)
		{
			Processor        = processor;
			m_input          = input;
			Output           = null;
			m_hasOutput      = false;


			Guid            = System.Guid.NewGuid();
			HasStarted      = false;
			HasFinished     = false;
			Canceled        = false;
			// Until Start runs, ErrorResult says the job has not started yet.
			ErrorResult     = new InvalidOperationException("The data processor has not been started yet.");
		}


		/// <summary> Creates a data processor and save its state. </summary>
		/// <param name='processor'> The processor that can process the data. </param>
		/// <param name='input'> The data to be processed. </param>
		/// <param name='output'> The transformed data. </param>
		internal DataProcessorState(IDataProcessor processor, object input, object output) : this(processor, input)
		{
			Output     = output;
			// This flag, not Output being non-null, chooses the Run overload with output, so a
			// null output is still passed.
			m_hasOutput = true;
		}



		///<summary>Manages state changes of a task.</summary>
		private class StateUpdate : IStateUpdate
		{
			DataProcessorState m_parent;

			internal StateUpdate(DataProcessorState parent)
			{
				m_parent = parent;
			}


			public event EventHandler<EventArgs> Canceled;

			internal void FireCanceled()
			{
				if(Canceled != null)
				{
					try
					{
						Canceled(this, EventArgs.Empty);
					}
					catch
					{
					}
				}
			}


			/// <summary>
			/// Sets the progress.
			/// </summary>
			/// <param name="newValue">The actual progress between 0 and 100.</param>
			public void Progress(int newValue)
			{
				// Values are clamped to 0..100, e.g. 130 becomes 100 and -5 becomes 0.
				m_parent.Progress = Math.Min(100, Math.Max(0, newValue));
			}


			public void SetOutput(object output)
			{
				m_parent.Output = output;
			}
		}


		internal void Start()
		{
			// A job canceled before it started is marked started and finished already; it is
			// skipped here rather than run.
			if (HasStarted && !Canceled)
			{
				throw new InvalidOperationException("The data processor has been started already.");
			}
			
			if (!Canceled)  //Is set initially, but might have changed in the meantime.
			{
				ErrorResult = null;
				HasStarted  = true;

				if (Started != null)
				{
					try
					{
						Started(this, EventArgs.Empty);
					}
					catch
					{
					}
				}


				try
				{
					m_state = new StateUpdate(this);

					if (m_hasOutput)
					{
						Processor.Run(m_state, m_input, Output);
					}
					else
					{
						Processor.Run(m_state, m_input);
					}
				}
				catch (Exception e)
				{
					ErrorResult = e;
				}


				// A canceled run that threw nothing still reports an error, so callers can tell it
				// apart from a success.
				if ((ErrorResult == null) && Canceled)
				{
					ErrorResult = new WorkflowTerminatedException("The operation has been canceled.");
				}

				FireFinished();
			
			}
		}


		public Guid Guid { get; private set; }


		public event EventHandler Started;


		public bool HasStarted { get; private set; }



		event EventHandler TrueFinished;

		/// <summary>
		/// A handler added after the job has finished is called at once, so late subscribers still
		/// hear of the finish.
		/// </summary>
		public event EventHandler Finished
		{
			add
			{
				bool bHasFinished;

				// Locking on Processor pairs with FireFinished, so a handler is either added
				// before the flag is set or sees the flag already true.
				lock(Processor)
				{
					bHasFinished = HasFinished;
					TrueFinished += value;
				}

				if(bHasFinished)
				{
					value(this, EventArgs.Empty);
				}
			}

			remove
			{
				TrueFinished -= value;
			}
		}
		
		
		public bool HasFinished { get; private set; }



		private void FireFinished()
		{
			lock (Processor)
			{
				HasFinished = true;

				if (TrueFinished != null)
				{
					try
					{
						TrueFinished(this, EventArgs.Empty);
					}
					catch
					{
					}
				}
			}
		}


		public Exception ErrorResult { get; private set; }


		int m_progress = 0;

		public int Progress
		{
			get
			{
				return m_progress;
			}

			set
			{
				//Sharp definition (no update to be issued if a more precise value is available)
				if (value != Progress)
				{
					m_progress = value;

					if (ProgressChanged != null)
					{
						try
						{
							ProgressChanged(this, new ProgressChangedEventArgs(Progress, this));
						}
						catch
						{
						}
					}
				}
			}
		}


		public event EventHandler<ProgressChangedEventArgs> ProgressChanged;



		StateUpdate m_state = null;


		public void Cancel()
		{
			if (!HasFinished)
			{
				Canceled = true;

				
				// A job that has not started is finished here, so the worker never runs it.
				bool	cancelImmediately  = !HasStarted;

				if (cancelImmediately)
				{
					HasStarted  = true;

					HasFinished = true;

					if (Started != null)
					{
						try
						{
							Started(this, EventArgs.Empty);
						}
						catch
						{
						}
					}
				}

				var state = m_state;

				if (state != null)
				{
					state.FireCanceled();
				}

				if (cancelImmediately)
				{
					FireFinished();
				}
			}
		}


		public bool Canceled { get; private set; }



		public object Output { get; private set; }


		public IDataProcessor Processor { get; private set; }

		
		
		object m_input;
		bool m_hasOutput;
	}
}
