namespace NAudio.Telvotec.IO
{
	using System;
	using CommonLibrary;
	using CommonLibrary.IO;
	using CommonLibrary.Protocol;


	#region InterfacePorts (1)

	[System.Xml.Serialization.XmlRoot("InterfaceDtmfControl")]
	public class InterfaceDtmfControl : InterfaceDtmf, IInterfaceDtmfControl
	{
		
		// Constants
		private const string className = "InterfaceDtmfControl";
		private const string DEFAULT_DESCRIPTION = "DTMF audio channel controller";
		private const int DELAY_BETWEEN_TRANSMITS = 2;
		protected const double DEFAULT_RESPONSE_TIMEOUT_TIMER_INTERVAL = 1000d;
		private const int DEFAULT_RESPONSE_TIMEOUT_COUNT_MAX = 3;
		private const int DEFAULT_DEVICE_RESET_TIMER_INTERVAL = 10000;
		private const int RETRIES_DURING_STARTUP = 1;
		private const string XML_ResponseTimeoutRetries = "Retries";
		private const string XML_ResponseTimeoutTimerInterval = "Timeout";

		// Fields
		private int responseTimeoutRetries;
		private int responseTimeoutCount;
		private object transmitQueueLock;
		private AsyncCallback asyncReceiveCallback;
		private bool receiving;
		private bool clearReceiveBuffer;
		private bool discardDuplicateCommands;
		private System.Timers.ElapsedEventHandler eventHandlerResponseTimeoutTimerElapsed;
		private CommonLibrary.BaseTypes.AsyncReceiveBuffer receiveBuffer;
		private System.Collections.Generic.List<IDeviceCommand> transmitQueue;
		private System.Timers.Timer responseTimeoutTimer;
		private double responseTimeoutTimerInterval;

		// Properties
		// Protected Properties
        /// <summary>
        /// Gets or sets the ResponseTimeoutTimerDisabled property.
        /// </summary>
        [System.Xml.Serialization.XmlIgnore]
        protected bool ResponseTimeoutTimerDisabled { get; set; }

		
		// Public Properties
		/// <summary>
		/// Gets or sets the ResponseTimeoutTimerInterval property.
		/// This is the length of time (in milliseconds) to wait before
		/// the device interface times-out the device's response.
		/// </summary>
		[System.Xml.Serialization.XmlElement(XML_ResponseTimeoutTimerInterval, IsNullable = false)]
		public double ResponseTimeoutTimerInterval
		{
            get { return responseTimeoutTimerInterval; }
            set
            {
                if (responseTimeoutTimerInterval != value)
                {
                    setResponseTimeoutTimerInterval(value);
                    this.OnPropertyChanged("ResponseTimeoutTimerInterval");
                }
            }
		}

		
		/// <summary>
		/// Gets or sets the ResponseTimeoutRetries property.
		/// This is the maximum number of time the port should retry to transmit 
		/// a command to the device.
		/// </summary>
		[System.Xml.Serialization.XmlElement(XML_ResponseTimeoutRetries, IsNullable = false)]
		public int ResponseTimeoutRetries
		{
            get { return responseTimeoutRetries; }
            set
            {
                if (responseTimeoutRetries != value)
                {
                    responseTimeoutRetries = value;
                    this.OnPropertyChanged("ResponseTimeoutRetries");
                }
            }
		}

		
		/// <summary>
		/// Gets the ResponseTimeoutCount property, which represents
		/// the current number of time the port has not received a response
		/// from the device.
		/// </summary>
		[System.Xml.Serialization.XmlIgnore]
		public int ResponseTimeoutCount
		{
            get { return responseTimeoutCount; }
            set
            {
                if (responseTimeoutCount != value)
                {
                    responseTimeoutCount = value;
                    this.OnPropertyChanged("ResponseTimeoutCount");
                }
            }
		}

		
		/// <summary>
		/// A value that indicates whether to discard multiple copies of a
		/// command contained in the transmit queue.
		/// </summary>
		[System.Xml.Serialization.XmlIgnore]
		public bool DiscardDuplicateCommands
		{
            get { return discardDuplicateCommands; }
            set
            {
                if (discardDuplicateCommands != value)
                {
                    discardDuplicateCommands = value;
                    this.OnPropertyChanged("DiscardDuplicateCommands");
                }
            }
		}

		
		/// <summary>
		/// Gets the count of commands and information currently in TransmitQueue. 
		/// </summary>
		[System.Xml.Serialization.XmlIgnore()]
		public int TransmitQueueCount
		{
			get
			{
				if (transmitQueue == null)
				{
					return 0;
				}
				return transmitQueue.Count;
			}
		}

		
		protected bool DontSendCommands = false;
		
		#region EventHandling (7)

		/// <summary>
		/// Occurs when all data in the transmit queue has been sent. 
		/// </summary>
		public event System.EventHandler TransmitQueueEmpty;
			
	
		/// <summary>
		/// Occurs when a command is completely transmitted from this interface
		/// to the remote device.
		/// </summary>
		public event System.EventHandler<CommonLibrary.Protocol.DeviceMessageEventArgs> DeviceMessageSent;
			
	
		/// <summary>
		/// Occurs when a response from the device is completely received.
		/// </summary>
		public event System.EventHandler<CommonLibrary.Protocol.DeviceMessageEventArgs> DeviceMessageReceived;
			
				
		/// <summary>
		/// Occurs when the device fails to respond to one of its messages.
		/// </summary>
		public event System.EventHandler<InterfaceTimeoutEventArgs> ResponseTimeout;
			
				
		/// <summary>
		/// Occurs when an unsolicited response from the device has been received.
		/// </summary>
		public event System.EventHandler<UnsolicitedDataReceivedEventArgs> UnsolicitedDataReceived;
			
		
		/// <summary>
		/// Provides an opportunity to verify or modify the command to be
		/// resent before the command is resent.
		/// </summary>
		public event System.EventHandler<CommonLibrary.Protocol.DeviceMessageEventArgs> ResendCommand;
			


		#endregion EventHandling

		
		// Constructors
		/// <summary>
		/// Initializes a new instance of the InterfaceDtmfControl class
		/// </summary>
		public InterfaceDtmfControl()
			: base()
		{
			string SUB_NAME = "::InterfaceDtmfControl()";

			Debugging.TRACE_EVENT(System.Diagnostics.TraceEventType.Verbose, Debugging.MAIN_APP_TRACE, className + SUB_NAME);
		}
		
		
		/// <summary>
		/// Initializes a new instance of the InterfaceDtmfControl class
		/// </summary>
		/// <param name="controlPort">The IInterfaceDtmfControl interface to base this instance on.</param>
		public InterfaceDtmfControl(
			IInterfaceDtmfControl controlPort
			)
			: base(controlPort)
		{
			string SUB_NAME = "::InterfaceDtmfControl(IInterfaceDtmfControl)";

			Debugging.TRACE_EVENT(System.Diagnostics.TraceEventType.Verbose, Debugging.MAIN_APP_TRACE, className + SUB_NAME);

			// copy values from controlPort
			#region initialize variables
			this.ResponseTimeoutTimerInterval = controlPort.ResponseTimeoutTimerInterval;
			this.ResponseTimeoutRetries = controlPort.ResponseTimeoutRetries;
			#endregion
		}
		
		// Destructors
		/// <summary>
		/// Releases resources used by the InterfaceDtmfControl class.
		/// </summary>
		public override void Dispose()
		{
			const string SUB_NAME = "::Dispose";

			Debugging.TRACE_EVENT(System.Diagnostics.TraceEventType.Verbose, Debugging.MAIN_APP_TRACE, className + SUB_NAME);

			this.responseTimeoutTimerDispose();
			
			base.Dispose();
		}
		
		// Methods
		/// <summary>
		/// Adds a command to the end of the transmit queue. 
		/// </summary>
		/// <param name="deviceCommand">The command to add to the end of the transmit queue. </param>
		public void AddCommandToTransmitQueue(
			IDeviceCommand deviceCommand
			)
		{
			const string SUB_NAME = "::AddCommandToTransmitQueue";

			Debugging.TRACE_EVENT(System.Diagnostics.TraceEventType.Verbose, Debugging.MAIN_APP_TRACE, className + SUB_NAME);

            if (deviceCommand == null || deviceCommand.Data == null)
            {
                throw new ArgumentNullException(className + SUB_NAME + ": deviceCommand == null || deviceCommand.Data == null");
            }

			if (!this.Connected)
			{
                // this may actually happen sometimes
                Debugging.TRACE_EVENT(System.Diagnostics.TraceEventType.Warning, Debugging.UNIT_FAILURE_TRACE, className + SUB_NAME + ": Connection is closed.");
				return;
			}


			// The queue head at [0] is the command in flight, so the duplicate scan stops at index
			// 1 and never compares against it; with DiscardDuplicateCommands set, a match among
			// the waiting commands drops the new one without queuing it.
			lock(transmitQueueLock)
			{
				Debugging.TRACE_EVENT(System.Diagnostics.TraceEventType.Verbose, Debugging.MAIN_APP_TRACE, className + SUB_NAME + ": locked");
				#region try to remove duplicate commands
				try
				{
					for (int i = this.transmitQueue.Count - 1; i > 0 && this.DiscardDuplicateCommands; i--)
					{
						if (transmitQueue[i].Equals(deviceCommand))
						{
							Debugging.TRACE_EVENT(System.Diagnostics.TraceEventType.Critical, Debugging.TELEMETRY_TRACE, className + SUB_NAME + ": Discarding duplicate command.");
							return;
						}
					}
				}
				catch (Exception ex)
				{
					Debugging.TRACE_EVENT(System.Diagnostics.TraceEventType.Error, Debugging.SOFTWARE_ERROR_TRACE, className + SUB_NAME + ": " + ex.Message);
				}
				#endregion
				
				transmitQueue.Add(deviceCommand);
				
				Debugging.TRACE_EVENT(System.Diagnostics.TraceEventType.Verbose, Debugging.MAIN_APP_TRACE, className + SUB_NAME + ": message in queue: " + deviceCommand.ToString() + ": " + deviceCommand.Message);

				// Sending starts only when this add made the queue non-empty; otherwise a command
				// is already in flight and sendNextMessage will reach this one once the head
				// completes or times out.
				if (transmitQueue.Count == 1)
				{
					sendNextMessage();
				}
			}
		}

		/// <summary>
		/// Removes all the incomplete messages from the transmit queue.
		/// </summary>
		public void ClearTransmitBuffer()
		{
			const string SUB_NAME = "::ClearTransmitBuffer";

			Debugging.TRACE_EVENT(System.Diagnostics.TraceEventType.Verbose, Debugging.MAIN_APP_TRACE, className + SUB_NAME);

			lock(transmitQueueLock)
			{
				Debugging.TRACE_EVENT(System.Diagnostics.TraceEventType.Verbose, Debugging.MAIN_APP_TRACE, className + SUB_NAME + ": locked");
				if ( this.transmitQueue == null)
				{
					return;
				}
				
				// NOTE: The wait/data is always at [0],
				// so we can just brute-force this...
				int i = this.transmitQueue.Count - 1;
				// Stops above zero so the in-flight command at [0] stays queued and can still be
				// matched to its reply or retried; walking backwards keeps lower indexes valid as
				// items are removed.
				while (i > 0)
				{
					removeMessageFromTransmitQueue(i--);
				}
			}
		}

		/// <summary>
		/// Removes all the messages from the transmit queue.
		/// </summary>
		public void ClearTransmitQueue()
		{
			const string SUB_NAME = "::ClearTransmitQueue";
			Debugging.TRACE_EVENT(System.Diagnostics.TraceEventType.Verbose, Debugging.MAIN_APP_TRACE, className + SUB_NAME);
			
			// try to ensure that we won't be retransmitting anything.
			this.responseTimeoutTimerStop();

			

			lock(transmitQueueLock)
			{
				Debugging.TRACE_EVENT(System.Diagnostics.TraceEventType.Verbose, Debugging.MAIN_APP_TRACE, className + SUB_NAME + ": locked");
				if ( this.transmitQueue == null)
				{
					return;
				}


				int i = this.transmitQueue.Count - 1;
				// Unlike ClearTransmitBuffer, this also removes [0], so nothing remains to resend
				// or to match a reply against.
				while (i >= 0)
				{
					removeMessageFromTransmitQueue(i--);
				}
			}
		}
		
		
		/// <summary>
		/// Removes the receive buffer.
		/// </summary>
		public void ClearReceiveBuffer()
		{
			const string SUB_NAME = "::ClearReceiveBuffer";

			Debugging.TRACE_EVENT(System.Diagnostics.TraceEventType.Verbose, Debugging.MAIN_APP_TRACE, className + SUB_NAME);

			// don't immediately clear the receive buffer
			// because it could mess with the microsoft's 
			// async state objects.
			if (this.receiving
				&& ( this.receiveBuffer.StartIndex != this.receiveBuffer.StopIndex)
				)
			{
				this.receiveBuffer.StartIndex = this.receiveBuffer.StopIndex;
				this.clearReceiveBuffer = true;
			}
			else if (this.receiveBuffer != null)
			{
				this.receiveBuffer.Clear(500);
			}
		}

		/// <summary>
		/// Writes the InterfaceDtmfControl object to an XmlWriter object.
		/// This XmlWriter object can be used when implementing a custom
		/// serialization for InterfaceDtmfControl.
		/// </summary>
		/// <param name="writer">The XMLWriter stream to which the object is serialized.</param>
		public override void WriteXml(
			System.Xml.XmlWriter writer
			)
		{
			const string SUB_NAME = "::WriteXml";

			Debugging.TRACE_EVENT(System.Diagnostics.TraceEventType.Verbose, Debugging.MAIN_APP_TRACE, className + SUB_NAME);

			base.WriteXml(writer);
			
			// ResponseTimeoutRetries
			base.WriteString(writer,
				InterfaceDtmfControl.XML_ResponseTimeoutRetries,
				this.ResponseTimeoutRetries.ToString()
				);

			// ResponseTimeoutTimerInterval
			base.WriteString(writer,
				InterfaceDtmfControl.XML_ResponseTimeoutTimerInterval,
				this.ResponseTimeoutTimerInterval.ToString()
				);
		}
		// Protected Methods
		/// <summary>
		/// Initializes all the variables of the class.
		/// This is not part of the constructor because it can be a time consuming operations.
		/// </summary>
		protected override void InitializeProperties()
		{
			const string SUB_NAME = "::InitializeProperties";

			Debugging.TRACE_EVENT(System.Diagnostics.TraceEventType.Verbose, Debugging.MAIN_APP_TRACE, className + SUB_NAME);

			base.InitializeProperties();
			
			this.Description = DEFAULT_DESCRIPTION;
			

			this.receiving = false;
			this.clearReceiveBuffer = false;
			this.receiveBuffer = new CommonLibrary.BaseTypes.AsyncReceiveBuffer();
			this.transmitQueueLock = new object();
			this.transmitQueue = new System.Collections.Generic.List<IDeviceCommand>();
			this.asyncReceiveCallback = new AsyncCallback(this.onAsynDataReceive);
			
			this.DiscardDuplicateCommands = true;
			this.responseTimeoutCount = 0;

			this.responseTimeoutRetries = 0;
			// Initializing the timer also sets ResponseTimeoutRetries to
			// DEFAULT_RESPONSE_TIMEOUT_COUNT_MAX (3), so the zero assigned just above never
			// survives.
			this.responseTimeoutTimerInitialize();
			
			// the initial element should have been consumed by the ParserBase class
			this.ReadXmlEndElementName = className;
		}
		
		/// <summary>
		/// Opens the connection to the device endpoint if not already connected.  
		/// </summary>
		protected override void OpenConnection()
		{
			const string SUB_NAME = "::OpenConnection";

			Debugging.TRACE_EVENT(System.Diagnostics.TraceEventType.Verbose, Debugging.MAIN_APP_TRACE, className + SUB_NAME);

			// don't resend commands after a previous connection failure.
			this.ClearTransmitQueue();
			base.OpenConnection();
		}

		/// <summary>
		/// Closes the connection to the device endpoint.
		/// </summary>
		protected override void CloseConnection(
			string reason
			)
		{
			const string SUB_NAME = "::CloseConnection";

			Debugging.TRACE_EVENT(System.Diagnostics.TraceEventType.Verbose, Debugging.MAIN_APP_TRACE, className + SUB_NAME);

			// Resetting the count means retries start from zero on the next connection.
			this.ResponseTimeoutCount = 0;
			
			// try to ensure that we won't be retransmitting anything.
			this.responseTimeoutTimerStop();
			this.ClearTransmitQueue();

			this.receiving = false;
			if (this.receiveBuffer != null)
			{
				// Clearing WorkSocket makes a late receive callback see a null socket and end the
				// receive instead of parsing data.
				this.receiveBuffer.WorkSocket = null;
			}
			base.CloseConnection(reason);
		}

		/// <summary>
		/// Gets the most recently transmitted command.
		/// </summary>
		protected IDeviceCommand GetLastCommandTransmitted()
		{
			const string SUB_NAME = "::GetLastCommandTransmitted";

			Debugging.TRACE_EVENT(System.Diagnostics.TraceEventType.Verbose, Debugging.MAIN_APP_TRACE, className + SUB_NAME);
			lock(transmitQueueLock)
			{
				Debugging.TRACE_EVENT(System.Diagnostics.TraceEventType.Verbose, Debugging.MAIN_APP_TRACE, className + SUB_NAME + ": locked");
				if (this.transmitQueue == null)
				{
					Debugging.TRACE_EVENT(System.Diagnostics.TraceEventType.Warning, Debugging.EXCEPTION_TRACE, className + SUB_NAME + ": TransmitQueue == null");
					return null;
				}
				if (this.transmitQueue.Count <= 0)
				{
					Debugging.TRACE_EVENT(System.Diagnostics.TraceEventType.Information, Debugging.TELEMETRY_TRACE, className + SUB_NAME + ": TransmitQueue.Count <= 0");
					return null;
				}
				// The head of the queue is the command most recently sent and still awaiting
				// completion; null means nothing is in flight.
				return this.transmitQueue[0];
			}
		}
		
		/// <summary>
		/// Tells the TransmitQueue to resend the CommandMessage to the device.
		/// </summary>
		protected void ResendLastCommand()
		{
			const string SUB_NAME = "::ResendLastCommand";

			Debugging.TRACE_EVENT(System.Diagnostics.TraceEventType.Verbose, Debugging.MAIN_APP_TRACE, className + SUB_NAME);


			IDeviceCommand lastCommand = this.GetLastCommandTransmitted();

			// When a ResendCommand handler is attached, the handler takes over the resend entirely
			// and none of the requeue logic below runs.
			if (this.ResendCommand != null)
			{
				this.ResendCommand(this, new CommonLibrary.Protocol.DeviceMessageEventArgs(lastCommand));
			}
			else
			{
                if (lastCommand == null || lastCommand.Data == null)
                {
                    throw new ArgumentNullException(className + SUB_NAME + ": lastCommand == null || lastCommand.Data == null");
                }


				if (!this.Connected)
				{
                    // this may actually happen sometimes
                    Debugging.TRACE_EVENT(System.Diagnostics.TraceEventType.Warning, Debugging.UNIT_FAILURE_TRACE, className + SUB_NAME + ": Connection is closed.");
					return;
				}


				// mark the command as needing a response
				lastCommand.Reset();

				lock(transmitQueueLock)
				{
					if (transmitQueue == null)
					{
						Debugging.TRACE_EVENT(System.Diagnostics.TraceEventType.Warning, Debugging.UNIT_FAILURE_TRACE, className + SUB_NAME + ": TransmitQueue == null");
						return;
					}
					// The queue can be emptied between reading the head and taking the lock; the
					// command is put back at [0] so sendNextMessage has something to send.
					if (transmitQueue.Count <= 0)
					{
						Debugging.TRACE_EVENT(System.Diagnostics.TraceEventType.Warning, Debugging.UNIT_FAILURE_TRACE, className + SUB_NAME + ": TransmitQueue.Count <= 0");
						
						// shouldn't get here, just ResendCommand before it fails.
						transmitQueue.Add(lastCommand);
                        Debugging.TRACE_EVENT(System.Diagnostics.TraceEventType.Verbose, Debugging.MAIN_APP_TRACE, className + SUB_NAME + ": message in queue: " + lastCommand.ToString() + ": " + lastCommand.Message);
					}
					else if (transmitQueue[0] == null)
					{
						Debugging.TRACE_EVENT(System.Diagnostics.TraceEventType.Warning, Debugging.UNIT_FAILURE_TRACE, className + SUB_NAME + ": transmitQueue[0] == null");
						transmitQueue.Insert(0, lastCommand);
                        Debugging.TRACE_EVENT(System.Diagnostics.TraceEventType.Verbose, Debugging.MAIN_APP_TRACE, className + SUB_NAME + ": message in queue: " + lastCommand.ToString() + ": " + lastCommand.Message);
					}
					else if (!transmitQueue[0].Equals(lastCommand))
					{
						Debugging.TRACE_EVENT(System.Diagnostics.TraceEventType.Warning, Debugging.UNIT_FAILURE_TRACE, className + SUB_NAME + ": transmitQueue[0].Equals(lastCommand) == false");
						transmitQueue.Insert(0, lastCommand);
                        Debugging.TRACE_EVENT(System.Diagnostics.TraceEventType.Verbose, Debugging.MAIN_APP_TRACE, className + SUB_NAME + ": message in queue: " + lastCommand.ToString() + ": " + lastCommand.Message);
					}
					// retransmit it.
					sendNextMessage();
				}
			}
		}

		/// <summary>
		/// Raises the UnsolicitedDataReceived event
		/// </summary>
		/// <param name="dataBuffer">The data buffer containing unsolicited data.</param>
		/// <param name="startIndex">The index from where the unsolicited data starts.</param>
		/// <param name="stopIndex">The index from where the unsolicited data ends</param>
		protected void OnUnsolicitedDataReceived(
			byte[] dataBuffer,
			int startIndex,
			int stopIndex
			)
		{
			const string SUB_NAME = "::OnUnsolicitedDataReceived";

			Debugging.TRACE_EVENT(System.Diagnostics.TraceEventType.Verbose, Debugging.MAIN_APP_TRACE, className + SUB_NAME);

			if (this.UnsolicitedDataReceived != null)
			{
				// tell any interested paries that we've received unsolicited data.
				this.UnsolicitedDataReceived(this, new UnsolicitedDataReceivedEventArgs(dataBuffer, startIndex, stopIndex));
			}
		}
		
		/// <summary>
		/// Handles an elapse of the ResponseTimeoutTimer.
		/// </summary>
		/// <param name="e"></param>
		protected virtual void HandleResponseTimeoutTimerElapsed(
			System.Timers.ElapsedEventArgs e
			)
		{
			const string SUB_NAME = "::HandleResponseTimeoutTimerElapsed";

			Debugging.TRACE_EVENT(System.Diagnostics.TraceEventType.Warning, Debugging.UNIT_FAILURE_TRACE, className + SUB_NAME + ": " + RemoteEndPoint.ToString());

			try
			{
				IDeviceCommand lastCommand = GetLastCommandTransmitted();

				// by now, if the response timed-out, then clear the receive buffer.
				// otherwise, there's no way to know where the 
				// next message ends and the boat docks.
				ClearReceiveBuffer();
				
				responseTimeoutTimerStop();
				string times;
				// The count is incremented before comparing, so with Retries = 3 the first and
				// second timeouts resend and the third reports a timeout and clears the queue.
				times = (++ResponseTimeoutCount).ToString() + " times";
				if (ResponseTimeoutCount == 1)
				{
					times = ResponseTimeoutCount.ToString() + " time";
				}
				// If the remote device's response timed out, then we can't trust any
				// data we receive.  Clear the transmit queue.
				if (lastCommand == null)
				{
					ClearTransmitQueue();

					string message = RemoteEndPoint.ToString() + " failed to respond to an unknown command " + times + ".";
					OnResponseTimeout(new InterfaceTimeoutEventArgs(new NullReferenceException (message)));
				}
				else if(ResponseTimeoutCount >= ResponseTimeoutRetries
					|| (lastCommand == null)
					)
				{
					ClearTransmitQueue();

					string message = RemoteEndPoint.ToString() + " failed to respond to " + lastCommand.ToString() + " command " + times + ".";
					OnResponseTimeout(new InterfaceTimeoutEventArgs(new System.TimeoutException (message)));
				}
				else
				{
					Debugging.TRACE_EVENT(System.Diagnostics.TraceEventType.Warning, Debugging.UNIT_FAILURE_TRACE, RemoteEndPoint.ToString() + " failed to respond to " + lastCommand.ToString() + " command " + times + ". Retrying...");
					ResendLastCommand();
				}
			}
			catch (Exception ex)
			{
				Debugging.TRACE_EVENT(System.Diagnostics.TraceEventType.Error, Debugging.SOFTWARE_ERROR_TRACE, className + SUB_NAME + ": " + RemoteEndPoint.ToString() + ": " + ex.ToString());

				OnResponseTimeout(new InterfaceTimeoutEventArgs(ex));
			}
		}
		
		/// <summary>
		/// Starts listening to the device.
		/// </summary>
		protected void BeginReceive()
		{
			const string SUB_NAME = "::BeginReceive";
			Debugging.TRACE_EVENT(System.Diagnostics.TraceEventType.Verbose, Debugging.MAIN_APP_TRACE, className + SUB_NAME);
			
			
			// Loopback uses ReceiveFrom with the remote endpoint; otherwise a connected receive is
			// used.
			if (this.Loopback)
			{
				this.beginReceiveFrom();
			}
			else
			{
				this.asynBeginReceive();
			}
		}

		/// <summary>
		/// Raises the DeviceMessageReceived event.
		/// </summary>
		/// <param name="message">The message associated with the event</param>
		protected virtual void OnDeviceMessageReceived(
			IDeviceMessage message
			)
		{
			const string SUB_NAME = "::OnDeviceMessageReceived";

			Debugging.TRACE_EVENT(System.Diagnostics.TraceEventType.Verbose, Debugging.MAIN_APP_TRACE, className + SUB_NAME);

			if (this.DeviceMessageReceived != null)
			{
				this.DeviceMessageReceived(this, new CommonLibrary.Protocol.DeviceMessageEventArgs(message));
			}
		}
		
		/// <summary>
		/// Raises the DeviceMessageSent event.
		/// </summary>
		/// <param name="message">The message associated with the event</param>
		protected virtual void OnDeviceMessageSent(
			IDeviceMessage message
			)
		{
			const string SUB_NAME = "::OnDeviceMessageSent";

			Debugging.TRACE_EVENT(System.Diagnostics.TraceEventType.Verbose, Debugging.MAIN_APP_TRACE, className + SUB_NAME);

			if (this.DeviceMessageSent != null)
			{
				this.DeviceMessageSent(this, new CommonLibrary.Protocol.DeviceMessageEventArgs(message));
			}
		}
		
		/// <summary>
		/// Raises the TransmitQueueEmpty event.
		/// </summary>
		/// <param name="e">The event data.</param>
		protected virtual void OnTransmitQueueEmpty(
			System.EventArgs e
			)
		{
			const string SUB_NAME = "::OnTransmitQueueEmpty";

			Debugging.TRACE_EVENT(System.Diagnostics.TraceEventType.Verbose, Debugging.MAIN_APP_TRACE, className + SUB_NAME);
			if (this.TransmitQueueEmpty != null)
			{
				// Subscribers receive null event args, not the e passed in.
				this.TransmitQueueEmpty(this, null);
			}
		}
		
		/// <summary>
		/// Raises the ResponseTimeout event.
		/// </summary>
		/// <param name="e">The event data argument.</param>
		protected virtual void OnResponseTimeout(
			InterfaceTimeoutEventArgs e
			)
		{
			const string SUB_NAME = "::OnResponseTimeout";

			Debugging.TRACE_EVENT(System.Diagnostics.TraceEventType.Verbose, Debugging.MAIN_APP_TRACE, className + SUB_NAME);

			if (this.ResponseTimeout != null)
			{
				this.ResponseTimeout(this, e);
			}
		}
		
		/// <summary>
		/// Parses the xml element
		/// </summary>
		/// <param name="reader">XmlReader whose current position is on an element tag.</param>
		protected override void ParseXml(
			System.Xml.XmlReader reader
			)
		{
			const string SUB_NAME = "::ParseXml";
			
			Debugging.TRACE_EVENT(System.Diagnostics.TraceEventType.Verbose, Debugging.MAIN_APP_TRACE, className + SUB_NAME);

			string txt = string.Empty;

			switch( reader.Name )
			{
					// ResponseTimeoutRetries
				case InterfaceDtmfControl.XML_ResponseTimeoutRetries:
					txt = base.GetXmlText(reader);
					this.ResponseTimeoutRetries = int.Parse (txt);
					Debugging.TRACE_EVENT(System.Diagnostics.TraceEventType.Information, Debugging.MAIN_APP_TRACE, className + SUB_NAME + ": " + reader.Name + ": " + txt);
					break;
					// ResponseTimeoutTimerInterval
				case InterfaceDtmfControl.XML_ResponseTimeoutTimerInterval:
					txt = base.GetXmlText(reader);
					// The interval is parsed as an int even though the property is a double, so a
					// fractional value in the XML fails to parse.
					this.ResponseTimeoutTimerInterval = int.Parse (txt);
					Debugging.TRACE_EVENT(System.Diagnostics.TraceEventType.Information, Debugging.MAIN_APP_TRACE, className + SUB_NAME + ": " + reader.Name + ": " + txt);
					break;
			
			default:
				base.ParseXml(reader);
				break;
			}
		}

		/// <summary>
		/// Copies the variables from this instance to the equivilant variable in the hashtable
		/// </summary>
		/// <param name="hashtable">The hashtable to undergo the copy.</param>
		protected override void ToHashtable(
			System.Collections.Hashtable hashtable
			)
		{
			const string SUB_NAME = "::ToHashtable";

			Debugging.TRACE_EVENT(System.Diagnostics.TraceEventType.Verbose, Debugging.MAIN_APP_TRACE, className + SUB_NAME);

			base.ToHashtable (hashtable);

			hashtable.Add(InterfaceDtmfControl.XML_ResponseTimeoutRetries, this.ResponseTimeoutRetries);
			hashtable.Add(InterfaceDtmfControl.XML_ResponseTimeoutTimerInterval, this.ResponseTimeoutTimerInterval);
		}
		/// <summary>
		/// Parses the entry key to determine the corresponding variable in the class.
		/// </summary>
		/// <param name="entry">A dictionary entry</param>
		protected override void FromHashtable(
			System.Collections.DictionaryEntry entry
			)
		{
			const string SUB_NAME = "::FromHashtable";

			Debugging.TRACE_EVENT(System.Diagnostics.TraceEventType.Verbose, Debugging.MAIN_APP_TRACE, className + SUB_NAME);

			switch((string)entry.Key)
			{
				case InterfaceDtmfControl.XML_ResponseTimeoutRetries:
					// An int from ToHashtable and a double from JSON both convert.
					this.ResponseTimeoutRetries = Convert.ToInt32(entry.Value);
					break;
				case InterfaceDtmfControl.XML_ResponseTimeoutTimerInterval:
					this.ResponseTimeoutTimerInterval = (int) ((double) entry.Value);
					break;
				
				default:
					base.FromHashtable (entry);
					break;
			}
		}
		
		#region ResponseTimeoutTimerControls (9)
		private void setResponseTimeoutTimerInterval(
			double value
			)
		{
			const string SUB_NAME = "::setResponseTimeoutTimerInterval";

			Debugging.TRACE_EVENT(System.Diagnostics.TraceEventType.Verbose, Debugging.MAIN_APP_TRACE, className + SUB_NAME);

			responseTimeoutTimerInterval = value;

            // if the value is set to zero then there's not much sense in having a timer at all.
            if (responseTimeoutTimerInterval == 0)
            {
                this.ResponseTimeoutTimerDisabled = true;
                if (responseTimeoutTimer != null)
                {
                    responseTimeoutTimer.Enabled = false;
                }
            }
            else
            {
                if (this.ResponseTimeoutTimerDisabled)
                {
                    this.ResponseTimeoutTimerDisabled = false;
                }
                if (responseTimeoutTimer != null)
                {
                    responseTimeoutTimer.Interval = responseTimeoutTimerInterval;
                }
            }
		}
		
		
		/// <summary>
		/// Initializes all the variables of the responseTimeoutTimer class.
		/// </summary>
		private void responseTimeoutTimerInitialize()
		{
			const string SUB_NAME = "::responseTimeoutTimerInitialize";

			Debugging.TRACE_EVENT(System.Diagnostics.TraceEventType.Verbose, Debugging.MAIN_APP_TRACE, className + SUB_NAME);

			// The Timer rejects an interval of zero, so the default of 1000 ms becomes the interval
			// while no interval is set.
			double intervalValue = this.ResponseTimeoutTimerInterval;
			if (intervalValue == 0)
			{
				intervalValue = DEFAULT_RESPONSE_TIMEOUT_TIMER_INTERVAL;
			}
			this.responseTimeoutTimerInterval = intervalValue;
			this.responseTimeoutTimer = new System.Timers.Timer(intervalValue);
			this.responseTimeoutTimer.AutoReset = false;
			this.responseTimeoutTimer.Enabled = true;
            // The timer is created enabled and stopped right away with no Elapsed handler, so it
            // cannot fire until responseTimeoutTimerStart attaches one.
            responseTimeoutTimer.Stop();
			this.ResponseTimeoutCount = 0;
			this.ResponseTimeoutRetries = DEFAULT_RESPONSE_TIMEOUT_COUNT_MAX;
			this.eventHandlerResponseTimeoutTimerElapsed = null;
		}
		/// <summary>
		/// Releases all the resources used by the responseTimeout class.
		/// </summary>
		private void responseTimeoutTimerDispose()
		{
			const string SUB_NAME = "::responseTimeoutTimerDispose";
			
			Debugging.TRACE_EVENT(System.Diagnostics.TraceEventType.Verbose, Debugging.MAIN_APP_TRACE, className + SUB_NAME);

			if (this.responseTimeoutTimer == null)
			{
				return;
			}
			this.responseTimeoutTimerStop();
			this.responseTimeoutTimer.Dispose();
			this.responseTimeoutTimer = null;
		}
		
		/// <summary>
		/// Drop a bump in the timer and set a rendesvous with all the data.
		/// </summary>
		private void responseTimeoutTimerStart()
		{
			const string SUB_NAME = "::responseTimeoutTimerStart";

			Debugging.TRACE_EVENT(System.Diagnostics.TraceEventType.Verbose, Debugging.MAIN_APP_TRACE, className + SUB_NAME);

			// A non-null handler means the timer is already armed; returning keeps the handler
			// from being attached twice, which would raise two elapses per timeout.
			if ((this.eventHandlerResponseTimeoutTimerElapsed != null)
				|| this.ResponseTimeoutTimerDisabled
				)
			{
				return;
			}
			if (this.responseTimeoutTimer == null)
			{
				this.responseTimeoutTimerInitialize();
			}
			
			this.responseTimeoutTimer.AutoReset = false;
			this.responseTimeoutTimer.Interval = this.ResponseTimeoutTimerInterval;
			this.responseTimeoutTimer.Enabled = true;
			this.eventHandlerResponseTimeoutTimerElapsed =
				new System.Timers.ElapsedEventHandler(responseTimeoutTimer_Elapsed);
			// The Elapsed handler is attached on each start and detached on each stop, so a
			// stopped timer that still fires calls nothing.
			this.responseTimeoutTimer.Elapsed += this.eventHandlerResponseTimeoutTimerElapsed;
			this.responseTimeoutTimer.Start();
		}
		
		/// <summary>
		/// Stops the repsonse timeout timer.
		/// </summary>
		private void responseTimeoutTimerStop()
		{
			const string SUB_NAME = "::responseTimeoutTimerStop";

			Debugging.TRACE_EVENT(System.Diagnostics.TraceEventType.Verbose, Debugging.MAIN_APP_TRACE, className + SUB_NAME);

			if (this.responseTimeoutTimer == null)
			{
				this.eventHandlerResponseTimeoutTimerElapsed = null;
				return;
			}
			// A null handler means the timer is not armed, so there is nothing to detach.
			if (this.eventHandlerResponseTimeoutTimerElapsed == null)
			{
				return;
			}
			this.responseTimeoutTimer.Enabled = false;
			
			this.responseTimeoutTimer.Elapsed -= this.eventHandlerResponseTimeoutTimerElapsed;
			this.eventHandlerResponseTimeoutTimerElapsed = null;
			
			this.responseTimeoutTimer.Stop();
		}
		/// <summary>
		/// Stop waiting.  The beat goes on...
		/// </summary>
		private void responseTimeoutTimerReset()
		{
			const string SUB_NAME = "::responseTimeoutTimerReset";

			Debugging.TRACE_EVENT(System.Diagnostics.TraceEventType.Verbose, Debugging.MAIN_APP_TRACE, className + SUB_NAME);

			// Stopping first clears the handler so Start rearms the timer with a full interval
			// instead of returning early.
			this.responseTimeoutTimerStop();
			this.responseTimeoutTimerStart();
		}
		
		/// <summary>
		/// Handles dancing after a missed beat.
		/// </summary>
		/// <param name="sender"></param>
		/// <param name="e"></param>
		private void responseTimeoutTimer_Elapsed(
			object sender,
			System.Timers.ElapsedEventArgs e
			)
		{
			const string SUB_NAME = "::responseTimeoutTimer_Elapsed";

			Debugging.TRACE_EVENT(System.Diagnostics.TraceEventType.Verbose, Debugging.MAIN_APP_TRACE, className + SUB_NAME);

			this.HandleResponseTimeoutTimerElapsed(e);
		}
		#endregion
		#region TransmitQueueControl (5)

		/// <summary>
		/// Removes a particular command from the queue
		/// </summary>
		/// <param name="command"></param>
		private void removeMessageFromTransmitQueue(
			IDeviceCommand command
			)
		{
			const string SUB_NAME = "::removeMessageFromTransmitQueue";

			Debugging.TRACE_EVENT(System.Diagnostics.TraceEventType.Verbose, Debugging.MAIN_APP_TRACE, className + SUB_NAME);

			lock(transmitQueueLock)
			{
				Debugging.TRACE_EVENT(System.Diagnostics.TraceEventType.Verbose, Debugging.MAIN_APP_TRACE, className + SUB_NAME + ": locked");
				string message = ": Removing from transmit queue: ";
				if (command == null)
				{
					message += "command == null";
					Debugging.TRACE_EVENT(System.Diagnostics.TraceEventType.Warning, Debugging.EXCEPTION_TRACE, className + SUB_NAME + message);
					return;
				}
				message += command.ToString() + ": " + command.Message;
				if (transmitQueue == null)
				{
					message += ", transmitQueue == null";
					Debugging.TRACE_EVENT(System.Diagnostics.TraceEventType.Warning, Debugging.EXCEPTION_TRACE, className + SUB_NAME + message);
					return;
				}
				Debugging.TRACE_EVENT(System.Diagnostics.TraceEventType.Information, Debugging.TELEMETRY_TRACE, className + SUB_NAME + message);

				for (int i = 0; i < transmitQueue.Count; i++)
				{
					// Matches by reference, not Equals, so only this exact instance is removed
					// even when an equal command is queued.
					if (transmitQueue[i] == command)
					{
						removeMessageFromTransmitQueue(i);
						return;
					}
				}
				message = ": could not find message in transmit queue: " + command.ToString();
				Debugging.TRACE_EVENT(System.Diagnostics.TraceEventType.Warning, Debugging.EXCEPTION_TRACE, className + SUB_NAME + message);
			}
		}
		/// <summary>
		/// Removes a command from the queue at the specified index
		/// </summary>
		/// <param name="index"></param>
		private void removeMessageFromTransmitQueue(
			int index
			)
		{
			const string SUB_NAME = "::removeMessageFromTransmitQueue";

			Debugging.TRACE_EVENT(System.Diagnostics.TraceEventType.Verbose, Debugging.MAIN_APP_TRACE, className + SUB_NAME);
			lock(transmitQueueLock)
			{
				Debugging.TRACE_EVENT(System.Diagnostics.TraceEventType.Verbose, Debugging.MAIN_APP_TRACE, className + SUB_NAME + ": locked");
				try
				{
					if ((index < 0 ) || (transmitQueue == null) || (index >= this.transmitQueue.Count))
					{
						Debugging.TRACE_EVENT(System.Diagnostics.TraceEventType.Warning, Debugging.EXCEPTION_TRACE, className + SUB_NAME + ": index < 0 || transmitQueue == null || index >= transmitQueue.Count");
						return;
					}
					IDeviceCommand currentCommand = (IDeviceCommand) this.transmitQueue[index];
					if (currentCommand != null)
					{
						string message = ": Removed from transmit queue: " + currentCommand.ToString() + ": " + currentCommand.Message;
						Debugging.TRACE_EVENT(System.Diagnostics.TraceEventType.Information, Debugging.TELEMETRY_TRACE, className + SUB_NAME + message);
					}
					transmitQueue.RemoveAt(index);
				}
				catch (System.Exception ex)
				{
					Debugging.TRACE_EVENT(System.Diagnostics.TraceEventType.Warning, Debugging.EXCEPTION_TRACE, className + SUB_NAME + ": " + ex.ToString());
				}
			}
		}
		
		/// <summary>
		/// Sends out the next command in the Transmit Queue.
		/// </summary>
		private void sendNextMessage()
		{
			const string SUB_NAME = "::sendNextMessage";

			Debugging.TRACE_EVENT(System.Diagnostics.TraceEventType.Verbose, Debugging.MAIN_APP_TRACE, className + SUB_NAME);

			// After disposal the queue is emptied rather than sent.
			if (this.Disposed)
			{
				Debugging.TRACE_EVENT(System.Diagnostics.TraceEventType.Information, Debugging.TELEMETRY_TRACE, className + SUB_NAME + ": this.Disposed == true");
				this.ClearTransmitQueue();
				return;
			}
			if (transmitQueue.Count <= 0)
			{
				Debugging.TRACE_EVENT(System.Diagnostics.TraceEventType.Information, Debugging.TELEMETRY_TRACE, className + SUB_NAME + ": transmitQueue.Count <= 0");

				// With nothing left to send, the timer is stopped and receiving continues so
				// unsolicited data is still collected.
				responseTimeoutTimerStop();
				this.OnTransmitQueueEmpty(null);
				this.BeginReceive();
			}
			else
			{
				this.AssertConnection();

				IDeviceCommand command = (IDeviceCommand) this.transmitQueue[0];
				// The waiting flag is captured before the send event and the write, so a reply
				// parsed on another thread meanwhile cannot change which path is taken below.
				bool waitingForResponse = command.WaitingForResponse;

				// assume that the event won't complain
				this.OnDeviceMessageSent(command);

				// no matter what, always kick-off the timer.
				// the subject of this command will be forgotten when it fails.
				this.responseTimeoutTimerReset();

				// With DontSendCommands set, the queue still advances and the timer still runs,
				// but nothing is written.
				if (!this.DontSendCommands)
				{
					// A short write throws out of this method; the command stays at [0] and the
					// armed timer later resends it.
					int bytesSent = this.Write(command.Data, 0, command.DataLength);
					if (bytesSent != command.DataLength)
					{
						throw new Exception(className + SUB_NAME + ": bytesSent != command.DataLength");
					}
				}
				if (command.WaitingForResponse != waitingForResponse)
				{
					Debugging.TRACE_EVENT(System.Diagnostics.TraceEventType.Warning, Debugging.EXCEPTION_TRACE, className + SUB_NAME + ": race condition!");
				}

				if (waitingForResponse)
				{
					this.BeginReceive();
				}
				else
				{
					// can't remove before calling OnDeviceMessageSent 
					// because... i dunno... it seemed like a good idea at
					// the time.
					if (!this.Disposed)
					{
						// A command needing no reply is finished once written, so it is removed
						// and the next one sent right away; the call recurses once per such
						// command.
						this.removeMessageFromTransmitQueue(command);

						// don't completely hog-tie the processor.
						System.Threading.Thread.Sleep(DELAY_BETWEEN_TRANSMITS);
						this.sendNextMessage();
						return;
					}
				}
			}
		}
		#endregion
		#region Asynchronous_Receiving (4)
		/// <summary>
		/// Asynchronously getting data from the device.
		/// </summary>
		private void asynBeginReceive(
			)
		{
			const string SUB_NAME = "::asynBeginReceive()";
			Debugging.TRACE_EVENT(System.Diagnostics.TraceEventType.Verbose, Debugging.MAIN_APP_TRACE, className + SUB_NAME);
			
			// Only one receive may be pending at a time; the flag is cleared when a callback
			// finishes or a start fails.
			if (this.receiving)
			{
				return;
			}
			
			try
			{
				this.receiving = true;
				this.AssertConnection();

				if (this.clearReceiveBuffer)
				{
					this.clearReceiveBuffer = false;
					this.receiveBuffer.Clear(500);
				}
				

				this.receiveBuffer.WorkSocket = this.Socket;

				// Data is appended after StopIndex so a partial reply kept from an earlier read
				// joins the new bytes.
				this.Socket.BeginReceive(
					this.receiveBuffer.Buffer, 
					this.receiveBuffer.StopIndex,
					this.receiveBuffer.BufferSize - this.receiveBuffer.StopIndex,
					System.Net.Sockets.SocketFlags.None,
					this.asyncReceiveCallback,
					this.receiveBuffer);
			}
			catch (System.Net.Sockets.SocketException)
			{
				this.receiving = false;
			}
			catch (Exception ex)
			{
				this.receiving = false;
				Debugging.TRACE_EVENT(System.Diagnostics.TraceEventType.Warning, Debugging.UNIT_FAILURE_TRACE, className + SUB_NAME + ": Exception caught - " + ex.ToString());
			}
		}
		private void onAsynDataReceive(System.IAsyncResult ar)
		{
			const string SUB_NAME = "::onAsynDataReceive";
			Debugging.TRACE_EVENT(System.Diagnostics.TraceEventType.Verbose, Debugging.MAIN_APP_TRACE, className + SUB_NAME);
			
			// ReceiveLock serializes parsing with other receive callbacks.
			lock (this.ReceiveLock)
			{

				if (ar == null)
				{
					Debugging.TRACE_EVENT(System.Diagnostics.TraceEventType.Warning, Debugging.EXCEPTION_TRACE, className + SUB_NAME + ": " + RemoteEndPoint.ToString() + " IAsyncResult ar is null");
					return;
				}
				CommonLibrary.BaseTypes.AsyncReceiveBuffer asyncState = ar.AsyncState as CommonLibrary.BaseTypes.AsyncReceiveBuffer;
				if (asyncState == null)
				{
					Debugging.TRACE_EVENT(System.Diagnostics.TraceEventType.Warning, Debugging.EXCEPTION_TRACE, className + SUB_NAME + ": " + RemoteEndPoint.ToString() + " (ar.AsyncState is AsyncReceiveBuffer) == false");
					return;
				}
				
				if (asyncState.Buffer.Length == 0)
				{
					Debugging.TRACE_EVENT(System.Diagnostics.TraceEventType.Warning, Debugging.EXCEPTION_TRACE, className + SUB_NAME + ": " + RemoteEndPoint.ToString() + " asyncState.Buffer.Length <= 0.");
					return;
				}

				// A null or disconnected socket means the connection was closed; the pending
				// operation is still ended so its resources are released.
				if (asyncState.WorkSocket == null)
				{
					Debugging.TRACE_EVENT(System.Diagnostics.TraceEventType.Information, Debugging.UNIT_FAILURE_TRACE, className + SUB_NAME + ": " + RemoteEndPoint.ToString() + " asyncState.WorkSocket is null");
					this.endReceive(ar);
					return;
				}
				if (!asyncState.WorkSocket.Connected)
				{
					Debugging.TRACE_EVENT(System.Diagnostics.TraceEventType.Warning, Debugging.EXCEPTION_TRACE, className + SUB_NAME + ": " + RemoteEndPoint.ToString() + " asyncState.WorkSocket.Connected is false");
					this.endReceive(ar);
					return;
				}
				if (!this.Connected)
				{
					string message = ": " + RemoteEndPoint.ToString() + "  received message when not connected.";
					Debugging.TRACE_EVENT(System.Diagnostics.TraceEventType.Warning, Debugging.EXCEPTION_TRACE, className + SUB_NAME + message);

					this.endReceive(ar);
					return;
				}
				
				try
				{					
					int bytesReceived = this.receiveBuffer.WorkSocket.EndReceive(ar);
                    if (bytesReceived > 0)
                    {
						this.receiveBuffer.StopIndex += bytesReceived;
						this.processReceiveBuffer();
					}
                    else
                    {
                        Debugging.TRACE_EVENT(System.Diagnostics.TraceEventType.Warning, Debugging.UNIT_FAILURE_TRACE, className + SUB_NAME + ": read <= 0");

                        // A zero-byte read counts toward the same limit as a timeout; once the
                        // count passes the retry setting a timeout is reported and receiving is
                        // not restarted.
                        if (++this.ResponseTimeoutCount > this.ResponseTimeoutRetries)
						{
							this.OnResponseTimeout(new InterfaceTimeoutEventArgs
								(new System.TimeoutException ("Failed to respond " + this.ResponseTimeoutRetries.ToString() + " times."))
								);
                            return;
						}
					}
				}
				catch (System.Net.Sockets.SocketException ex)
				{
					Debugging.TRACE_EVENT(System.Diagnostics.TraceEventType.Warning, Debugging.UNIT_FAILURE_TRACE, className + SUB_NAME + ": Exception caught - " + ex.Message);
					this.OnResponseTimeout(new InterfaceTimeoutEventArgs(ex));
					return;
				}
				catch (Exception ex)
				{
					Debugging.TRACE_EVENT(System.Diagnostics.TraceEventType.Warning, Debugging.UNIT_FAILURE_TRACE, className + SUB_NAME + ": " + RemoteEndPoint.ToString() + ": Exception caught - " + ex.Message);
				}
				// Receiving is cleared inside the lock so the BeginReceive call below can start a
				// new read.
				this.receiving = false;
			}
				// Restarting the receive happens outside the lock.
				try
				{
					if (!this.Connected)
					{
						this.endReceive(ar);
						return;
					}

					this.BeginReceive();
				}
				catch (System.Net.Sockets.SocketException ex)
				{
					Debugging.TRACE_EVENT(System.Diagnostics.TraceEventType.Warning, Debugging.UNIT_FAILURE_TRACE,
						className + SUB_NAME + ": " + RemoteEndPoint.ToString() + ": Exception caught - " + ex.Message);
					
					this.OnResponseTimeout(new InterfaceTimeoutEventArgs(ex));
				}
				catch (Exception ex)
				{
					Debugging.TRACE_EVENT(System.Diagnostics.TraceEventType.Warning, Debugging.UNIT_FAILURE_TRACE,
						className + SUB_NAME + ": " + RemoteEndPoint.ToString() + ": Exception caught - " + ex.Message);
				}
		}

		private void beginReceiveFrom(
			)
		{
			const string SUB_NAME = "::beginReceiveFrom()";
			Debugging.TRACE_EVENT(System.Diagnostics.TraceEventType.Verbose, Debugging.MAIN_APP_TRACE, className + SUB_NAME);
			
			if (this.receiving)
			{
				return;
			}
			
			try
			{
				this.receiving = true;

				if (this.clearReceiveBuffer)
				{
					this.clearReceiveBuffer = false;
					this.receiveBuffer.Clear(500);
				}

				this.receiveBuffer.WorkSocket = this.Socket;

				if (this.Socket == null)
				{
					Debugging.TRACE_EVENT(System.Diagnostics.TraceEventType.Warning, Debugging.UNIT_FAILURE_TRACE, className + SUB_NAME + ": " + RemoteEndPoint.ToString() + ": DeviceSocket == null");
					this.receiving = false;
					return;
				}
				if (!this.Socket.IsBound)
				{
					Debugging.TRACE_EVENT(System.Diagnostics.TraceEventType.Warning, Debugging.UNIT_FAILURE_TRACE, className + SUB_NAME + ": " + RemoteEndPoint.ToString() + ": DeviceSocket.Connected == false");
					this.receiving = false;
					return;
				}
				
				// RemoteEp receive endpoint of sender
				System.Net.EndPoint endPoint = this.RemoteEndPoint;

				this.Socket.BeginReceiveFrom(this.receiveBuffer.Buffer, 
					this.receiveBuffer.StopIndex,
					this.receiveBuffer.BufferSize - this.receiveBuffer.StopIndex,
					System.Net.Sockets.SocketFlags.None,
					// ref - receive endpoint of sender
					ref endPoint,
					new AsyncCallback(onDataReceiveFrom),
					this.RemoteEndPoint
					);
			}
			catch (Exception ex)
			{
				this.receiving = false;
				Debugging.TRACE_EVENT(System.Diagnostics.TraceEventType.Warning, Debugging.UNIT_FAILURE_TRACE, className + SUB_NAME + ": " + RemoteEndPoint.ToString() + ": Exception caught - " + ex.Message);
			}
		}
		private void onDataReceiveFrom(System.IAsyncResult ar)
		{
			const string SUB_NAME = "::onDataReceiveFrom";
			Debugging.TRACE_EVENT(System.Diagnostics.TraceEventType.Verbose, Debugging.MAIN_APP_TRACE, className + SUB_NAME);
			
			lock (this.ReceiveLock)
			{
				
				if (ar == null)
				{
					Debugging.TRACE_EVENT(System.Diagnostics.TraceEventType.Warning, Debugging.EXCEPTION_TRACE, className + SUB_NAME + ": IAsyncResult ar is null");
					return;
				}

				if (!this.Connected)
				{
					string message = ": Received message when not connected.";
					Debugging.TRACE_EVENT(System.Diagnostics.TraceEventType.Information, Debugging.TELEMETRY_TRACE, className + SUB_NAME + message);

					this.endReceive(ar);
					return;
				}
				try
				{
					// Ending the receive gives the datagram's length and releases the operation.
					System.Net.EndPoint endPoint = this.RemoteEndPoint;
					int bytesReceived = this.receiveBuffer.WorkSocket.EndReceiveFrom(ar, ref endPoint);

					this.receiveBuffer.StopIndex += bytesReceived;
					this.processReceiveBuffer();
					
				}
				catch (Exception ex)
				{
					Debugging.TRACE_EVENT(System.Diagnostics.TraceEventType.Warning, Debugging.UNIT_FAILURE_TRACE, className + SUB_NAME + ": " + RemoteEndPoint.ToString() + ": Exception caught - " + ex.Message);
				}
				this.receiving = false;
				this.BeginReceive();
			}
		}
		private void endReceive(
			System.IAsyncResult ar
			)
		{
			const string SUB_NAME = "::endReceive";
			Debugging.TRACE_EVENT(System.Diagnostics.TraceEventType.Verbose, Debugging.MAIN_APP_TRACE, className + SUB_NAME);
			this.receiving = false;

			// With no socket there is no pending operation to end.
			if (this.receiveBuffer == null || this.receiveBuffer.WorkSocket == null)
			{
				return;
			}
			
			try
			{
				if (this.Loopback)
				{
					System.Net.EndPoint endPoint = this.RemoteEndPoint;
					this.receiveBuffer.WorkSocket.EndReceiveFrom(ar, ref endPoint);
				}
				else
				{
					this.receiveBuffer.WorkSocket.EndReceive(ar);
				}
			}
			catch (Exception ex)
			{
				Debugging.TRACE_EVENT(System.Diagnostics.TraceEventType.Warning, Debugging.UNIT_FAILURE_TRACE, className + SUB_NAME + ": " + RemoteEndPoint.ToString() + ": Exception caught - " + ex.Message);
			}
		}
		#endregion
	
		#region ComponentModel (4)
		private void processReceiveBuffer(
			)
		{
			const string SUB_NAME = "::processReceiveBuffer";
			Debugging.TRACE_EVENT(System.Diagnostics.TraceEventType.Verbose, Debugging.MAIN_APP_TRACE, className + SUB_NAME);
			
			if (this.receiveBuffer == null)
			{
				return;
			}
			Debugging.TRACE_EVENT(System.Diagnostics.TraceEventType.Verbose, Debugging.MAIN_APP_TRACE, className + SUB_NAME + ": StartIndex=" + this.receiveBuffer.StartIndex.ToString() + ", StopIndex=" + this.receiveBuffer.StopIndex.ToString());

			
			if (this.receiveBuffer.StartIndex == this.receiveBuffer.StopIndex)
			{
				Debugging.TRACE_EVENT(System.Diagnostics.TraceEventType.Warning, Debugging.UNIT_FAILURE_TRACE, className + SUB_NAME + ": StartIndex == StopIndex");
				return;
			}

			// Several replies can arrive in one read, so the loop keeps parsing from StartIndex
			// until the data runs out or a parse consumes nothing.
			while (this.receiveBuffer.StartIndex < this.receiveBuffer.StopIndex)
			{
				string message = string.Empty;
				// number of bytes successfully processed
				int bytesProcessed = 0;
				IDeviceCommand lastCommand = this.GetLastCommandTransmitted();
				bool waitingForResponse = false;
				// Any incoming data counts as a device response: the failure count is reset and
				// the timer rearmed.
				if (lastCommand != null)
				{
					// reset timeout counter
					this.ResponseTimeoutCount = 0;
					
					// stop waiting
					this.responseTimeoutTimerReset();

					waitingForResponse = lastCommand.WaitingForResponse;
				}
				// looking for a response
				if (waitingForResponse)
				{
					try
					{
						try
						{
							// all actual response processing occurs here !!!!!
							bytesProcessed += lastCommand.CreateResponse(this.receiveBuffer.Buffer, this.receiveBuffer.StartIndex, this.receiveBuffer.StopIndex - this.receiveBuffer.StartIndex);

							if (lastCommand.WaitingForResponse == false)
							{
								// tell the rest of the world of successful device interaction
								this.OnDeviceMessageReceived(lastCommand);
							}
						}
						catch (System.Exception exception)
						{
							string command = "unknown command";
							string commandMessage = "unknown message";
							if (lastCommand != null)
							{
								command = lastCommand.ToString();
								commandMessage = lastCommand.Message;
							}
							message = ": " + RemoteEndPoint.ToString() + ": An exception was thrown while processing the response to the following command: " + command + ": " + commandMessage;
							message += System.Environment.NewLine + "Exception: " + exception.ToString();
							message += System.Environment.NewLine + "Stack trace: " + exception.StackTrace;
							
							Debugging.TRACE_EVENT(System.Diagnostics.TraceEventType.Error, Debugging.SOFTWARE_ERROR_TRACE, className + SUB_NAME + message);

							// if an exception is encountered when parsing a message, clear the 
							// receive buffer and hope for the best.
							if (this.receiveBuffer != null)
							{
								// After a parse failure the buffer is emptied because the next
								// message boundary can no longer be found.
								this.receiveBuffer.Clear();
							}
						}
					}
					finally
					{
						// if the command doesn't have a response then go ahead and send the next command
						if ((lastCommand == null || (lastCommand.WaitingForResponse == false))
							&& !this.Disposed
							)
						{
							// done with command
							this.removeMessageFromTransmitQueue(lastCommand);

							this.sendNextMessage();
						}
					}
				}
				else
				{
					// no honour for anyone who sends unsolicited 
					// information.
					this.OnUnsolicitedDataReceived(this.receiveBuffer.Buffer, this.receiveBuffer.StartIndex, this.receiveBuffer.StopIndex);
					// Unsolicited data consumes the whole remaining buffer, since it cannot be
					// split into messages without a command to parse it.
					bytesProcessed = (this.receiveBuffer.StopIndex - this.receiveBuffer.StartIndex);
				}
				// Leaving with the unparsed bytes kept lets the next read append to them.
				if (bytesProcessed == 0)
				{
					message = ": " + RemoteEndPoint.ToString() + ": partial response received";
					Debugging.TRACE_EVENT(System.Diagnostics.TraceEventType.Information, Debugging.TELEMETRY_TRACE, className + SUB_NAME + message);
					break;
				}
				this.receiveBuffer.StartIndex += bytesProcessed;
				message = ": " + RemoteEndPoint.ToString() + ": Bytes processed=" + bytesProcessed.ToString() + ", StartIndex=" + this.receiveBuffer.StartIndex.ToString() + ", StopIndex=" + this.receiveBuffer.StopIndex.ToString();
				Debugging.TRACE_EVENT(System.Diagnostics.TraceEventType.Information, Debugging.TELEMETRY_TRACE, className + SUB_NAME + message);
			}
			Debugging.TRACE_EVENT(System.Diagnostics.TraceEventType.Information, Debugging.TELEMETRY_TRACE, className + SUB_NAME + ": complete");
		}
		#endregion

		#region SingleByteProcessing (3)
		/// <summary>
		/// Generates a lot of complaining in the trace log.
		/// </summary>
		/// <returns></returns>
		private string receiveBufferToString(
			)
		{
			const string SUB_NAME = "::receiveBufferToString";
			Debugging.TRACE_EVENT(System.Diagnostics.TraceEventType.Verbose, Debugging.MAIN_APP_TRACE, className + SUB_NAME);
			string message = string.Empty;
			int i = this.receiveBuffer.StartIndex;
			// Printable ASCII or a leading ETX is shown as text with control characters escaped;
			// any other first byte shows the whole range as hex, two digits per byte.
			if ((this.receiveBuffer.Buffer[i] == Ascii.ETX)
				|| ((31 < this.receiveBuffer.Buffer[i]) && (this.receiveBuffer.Buffer[i] < 128))
				)
			{
				while (i < this.receiveBuffer.StopIndex)
				{
					char currentChar = (char) this.receiveBuffer.Buffer[i++];
					if (currentChar == '\r')
					{
						message += "\\r";
					}
					else if (currentChar == '\n')
					{
						message += "\\n";
					}
					else if (currentChar == Ascii.ETX)
					{
						message += "\\EOT";
					}
					else if (currentChar == Ascii.SOH)
					{
						message += "\\SOH";
					}
					else if (currentChar == Ascii.STX)
					{
						message += "\\SOT";
					}
					else if (currentChar == Ascii.NUL)
					{
						message += "\\NULL";
					}
					else
					{
						message += currentChar.ToString();
					}
				}
			}
			else
			{
				while (i < this.receiveBuffer.StopIndex)
				{
					message += this.receiveBuffer.Buffer[i++].ToString("X02");
				}
			}
			return message;
		}
		#endregion
	}
	#endregion
}
