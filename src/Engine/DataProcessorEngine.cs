using System;
using System.Collections.Generic;
using System.Linq;
using System.Threading;


namespace Brimerel.MethodEditor.DataProcessing.Engine
{
	/// <summary>
	/// Runs queued jobs one at a time, in queue order, on its own worker thread.
	/// </summary>
	internal class DataProcessorEngine : IDataProcessorEngine
	{
		//
		// Construction and destruction
		//

		/// <summary>
		/// Creates the engine and starts its worker thread.
		/// </summary>
		internal DataProcessorEngine()
		{
			// The thread is started before the processors are registered, which is possible
			// because it waits for the first job signal.
			m_thread = new Thread(Runner);
			m_thread.IsBackground = true;
			m_thread.Start();

			//Mandatory built-in processors
			Register(new Txt2CellProcessorMonospaced());
			Register(new Txt2CellProcessorProportional());
		}

		/// <summary>
		/// Finalizes an object of this type before it is destroyed by the garbage collector.
		/// </summary>
		~DataProcessorEngine()
		{
			Dispose(false);
		}

		/// <summary>
		/// Sets the object in a state ready to be destroyed.
		/// </summary>
		///
		/// <remarks>
		/// This method should always be called if an object is no longer needed to free resources
		/// and/or end all activities.
		/// A finalizer should call this method with the argument <c>false</c>.
		/// </remarks>
		protected virtual void Dispose(bool disposeEvenManagedStuff)
		{
			// Only the first caller runs the teardown; later calls and the finalizer find the flag
			// already set.
			if (Interlocked.Exchange(ref m_disposing, 1) == 0)
			{
				if (disposeEvenManagedStuff)
				{
					try
					{
						// Wakes the worker so it can notice Disposing and leave its loop.
						m_queueChanged.Set();
					}
					catch
					{
					}


					try
					{
						var state = m_currentJob;

						if (state != null)
						{
							state.Cancel();
						}
					}
					catch
					{
					}


					DataProcessorState[] allJobs;

					// The queue is copied under the lock, but the jobs are canceled outside it,
					// because each cancel raises Finished and DataProcessor_Finished takes the
					// same lock.
					lock (m_lock)
					{
						allJobs = m_queue.ToArray();
						m_queue.Clear();
					}

					foreach (var job in allJobs)
					{
						job.Cancel();
					}


					m_processors.Clear();


					try
					{
						// The worker gets 100 ms to finish its current job before the thread is
						// aborted.
						if (!m_thread.Join(100))
						{
							m_thread.Abort();
						}

						m_thread.Join(20);
					}
					catch
					{
					}
				}

				Disposed = true;
			}
		}


		public void Dispose()
		{
			Dispose(true);
			GC.SuppressFinalize(this);
		}


		/// <summary>
		/// Specifies whether the object has been destroyed already.
		/// </summary>
		public bool Disposed { get; private set; }


		int m_disposing;

		/// <summary>
		/// Specifies whether the object is about to be destroyed (Dispose() has been called already).
		/// </summary>
		public bool Disposing
		{
			get
			{
				return m_disposing != 0;
			}
		}


		List<IDataProcessor> m_processors = new List<IDataProcessor>();  //IList<IDataProcessor>

		public void Register(IDataProcessor processor)
		{
			if (Disposing)
			{
				throw new ObjectDisposedException(GetType().Name);
			}


			var existingProcessor = m_processors.Where(n => n.Guid == processor.Guid).FirstOrDefault();

			if (existingProcessor != null)
			{
				throw new InvalidOperationException("The data processor to be registered is already registered.");
			}

			// New processors go first, so lookups by data model prefer the most recently
			// registered one.
			m_processors.Insert(0, processor);
		}

		/// <summary>
		/// Throws if no processor with the same Guid is registered, and removes the registered
		/// instance rather than the argument.
		/// </summary>
		public void DeRegister(IDataProcessor processor)
		{
			var existingProcessor = m_processors.Where(n => n.Guid == processor.Guid).FirstOrDefault();

			if (existingProcessor == null)
			{
				throw new InvalidOperationException("The data processor to be deregistered is not registered.");
			}

			m_processors.Remove(existingProcessor);
		}


		public IEnumerable<IDataProcessor> Processors
		{
			get
			{
				if (Disposing)
				{
					throw new ObjectDisposedException(GetType().Name);
				}

				return m_processors.AsReadOnly();
			}
		}


		DataProcessorState m_currentJob;
		
		public IDataProcessorState ActiveJob
		{
			get
			{
				if (Disposing)
				{
					throw new ObjectDisposedException(GetType().Name);
				}

				return m_currentJob;
			}
		}


		public IEnumerable<IDataProcessorState> ScheduledJobs
		{
			get
			{
				if (Disposing)
				{
					throw new ObjectDisposedException(GetType().Name);
				}

				List<IDataProcessorState> clonedQueue;

				lock (m_lock)
				{
					//Reduce access scope of jobs by creating a new IEnumerable<IDataProcessorState>
					clonedQueue = new List<IDataProcessorState>(
										m_queue.Select(n => n));
				}

				return clonedQueue;
			}
		}


		/// <summary>
		/// Returns the first processor whose models match, or null if none does.
		/// </summary>
		public IDataProcessor this[string inputModel, string outputModel]
		{
			get
			{
				if (Disposing)
				{
					throw new ObjectDisposedException(GetType().Name);
				}

				var processor = Processors
								.Where(n => n.InputDataModel == inputModel && n.OutputDataModel == outputModel)
								.FirstOrDefault();

				return processor;
			}
		}


		Queue<DataProcessorState> m_queue           = new Queue<DataProcessorState>();  //Queue<IDataProcessorState>
		ManualResetEvent          m_queueChanged    = new ManualResetEvent(false);
		object                    m_lock            = new object();


		public IDataProcessorState Queue(IDataProcessor processor, object input, object output)
		{
			if (Disposing)
			{
				throw new ObjectDisposedException(GetType().Name);
			}

			var newJob = new DataProcessorState(processor, input, output);
			// The Finished handler is attached before enqueueing so a cancel while the job waits
			// takes it out of the queue.
			Prepare(newJob);

			lock (m_lock)
			{
				m_queue.Enqueue(newJob);
			}

			// Set after the lock is released; the worker resets the event and then reads the
			// queue, so this signal is not lost.
			m_queueChanged.Set();


			return newJob;
		}


		public IDataProcessorState Queue(IDataProcessor processor, object input)
		{
			if (Disposing)
			{
				throw new ObjectDisposedException(GetType().Name);
			}

			var newJob = new DataProcessorState(processor, input);
			Prepare(newJob);

			lock (m_lock)
			{
				m_queue.Enqueue(newJob);
			}

			m_queueChanged.Set();

			return newJob;
		}


		Thread    m_thread;


		void Prepare(DataProcessorState state)
		{
			state.Finished += DataProcessor_Finished;
		}


		void DataProcessor_Finished(object sender, EventArgs e)
		{
			var job = sender as DataProcessorState;

			if (job == null)
			{
				return;
			}

			// A job finishes only once, so the handler is detached straight away.
			job.Finished -= DataProcessor_Finished;

			lock (m_lock)
			{
				if (m_queue.Contains(job))
				{
					//(Task has not been started yet or disposing called.)
					if (m_queue.Peek() == job)
					{
						m_queue.Dequeue();
					}
					else
					{
						// A job that is not at the head is removed by rebuilding the queue without
						// it.
						var updatedQueue = new List<DataProcessorState>(
												m_queue.Where(n => n != job));
						m_queue = new Queue<DataProcessorState>(updatedQueue);
					}

					m_queueChanged.Set();
				}
			}
		}


		/// <summary>
		/// The worker loop: waits for a signal, takes the head job, runs it synchronously, and
		/// signals itself again if more jobs are waiting.
		/// </summary>
		private void Runner()
		{
			while (true)
			{
				m_queueChanged.WaitOne(Timeout.Infinite, true);
				// Reset comes before the queue is read, so a signal set meanwhile causes another
				// pass rather than being lost.
				m_queueChanged.Reset();

				if (Disposing)
				{
					break;
				}


				lock (m_lock)
				{
					m_currentJob = null;

					try
					{
						if (m_queue.Count > 0)
						{
							m_currentJob = m_queue.Dequeue();
						}
					}
					catch
					{
					}
				}

				if (m_currentJob != null)
				{
					// Start runs the processor on this thread and returns only after the job has
					// finished.
					m_currentJob.Start();
				}

				m_currentJob = null;

				if (m_queue.Count > 0)
				{
					m_queueChanged.Set();
				}
			}

			m_queueChanged.Close();
		}
	}
}
