/*
 * Runs a test screen that sends one chosen communication message to a device, either queued on the
 * USB Communicator or handed to the base view's NFC flow. On Open, a busy popup runs
 * CreateMessageList, which uses reflection to create an instance of each loadable CommsMessage
 * type and builds a MessageTable row for it, plus one filter group per namespace. Messages then
 * narrows that table by transport and filter. Send calls PrepareMessage to set up the selected
 * message from the entry text and attach response and failure handlers, and those handlers append
 * text to Response. AutoRepeat runs a one-second countdown after each USB response or NFC close,
 * and calls Send again when it reaches zero.
 */
using ComplianceDebug;

using ComplianceInterfaces;
using Compliance;
using System;
using System.Collections.Generic;
using System.Linq;
using System.Reflection;
using System.Text;
using USBComms;
using Xamarin.Forms;

namespace ComplianceLib.ViewModels.Common
{
    /// <summary>
    /// The NFC path runs through the base class: TapForNFC leads to PrepareNFCMessages and later
    /// NFCClosed, both overridden here.
    /// </summary>
    public class CommsTest : Compliance.ViewModels.BaseViewWithBackAndNFC
    {
        public CommsTest()
        {
            Title = "Comms Test";

            // Restarts the PingEnforcer that Open stopped on an enforcer, then goes home.
            Exit = new Command(() =>
            {
                if (ComplianceData.Globals.IsEnforcer)
                {
                    PingEnforcer.Instance.Start();
                }
                LoadHomeView(true);;
            });

            Back = new Command(() =>
            {
                if (ComplianceData.Globals.IsEnforcer)
                {
                    PingEnforcer.Instance.Start();
                }
                // Unlike Exit, this goes home without the flag and then reopens the menu popup for
                // the current access level.
                LoadHomeView(false);
                var m = Menu.Menu.GetMenu(ComplianceData.Globals.AccessLevel);
                _pageContainer.PopupContent(PageFactory.Instance.GetView<Views.Menu.MenuView>(), m);
            });

            // The USB path resets the per-send tracking and queues a message only when
            // PrepareMessage returns one; a null there means the reason is already in Response or
            // nothing is selected. Without USB, the NFC tap command runs and the message is built
            // later in PrepareNFCMessages.
            Send = new Command(
                () =>
                {
                    if (USB)
                    {
                        if (Communicator.Instance.IsConnected)
                        {
                            _count_responses = 0;
                            _expected_responses = 0;
                            _received = new List<ICommsMessage>();
                            var m = PrepareMessage();
                            if (m != null)
                            {
                                Communicator.Instance.QueueMessage(m);
                            }
                        }
                        else
                        {
                            Response = "USB not connected";
                        }
                    } else
                    {
                        TapForNFC.Execute(null);
                    }
                },
                () =>
                {
                    // Send stays disabled until a message is selected; the SelectedMessage setter
                    // calls ChangeCanExecute so this is checked again.
                    return SelectedMessage != null;
                });
        }

        int _RepeatTime;
        bool _AutoRepeat;

        /// <summary>
        /// Per-send tracking, reset by Send and PrepareNFCMessages before each message is prepared;
        /// Message_MessageResponse adds to _received and _count_responses.
        /// </summary>
        List<ICommsMessage> _received;
        int _count_responses;
        int _expected_responses;
        /// <summary>
        /// Block count parsed from StringEntry for BulkTest; PrepareNFCMessages uses it to add the
        /// extra block messages.
        /// </summary>
        int _number_of_bulks;

        public override void Open(Compliance.Interfaces.IPageContainer pageContainer, object page_data)
        {
            IgnoreLid = true;
            base.Open(pageContainer, page_data);
            // Stopping the ping here pairs with Start in Exit and Back; the NFC close override set
            // here is cleared again in Close.
            if (ComplianceData.Globals.IsEnforcer)
            {
                PingEnforcer.Instance.Stop();
                PingEnforcer.Instance.OverrideLidControlNFCClose = true;
            }
            // Close let go of the USB replies; a USB choice kept from the last visit takes them again.
            EnableUSB(USB);
            // Every visit starts with a three-second repeat and auto-repeat off. The selection
            // fields are written directly, so no setter side effects such as the Messages refresh
            // or ChangeCanExecute fire before the list exists.
            RepeatTime = 3;
            AutoRepeat = false;
            _SelectedMessage = null;
            _selectedFilter = null;
            _StringEntry = null;
            // CreateMessageList gets the popup's progress reporter; the finish callback raises a
            // change with an empty property name, which makes bindings reread every property,
            // including the new Messages and Filters.
            Popups.Busy.ShowBusy(
                    "Comms Test",
                    "Creating message list",
                    (obj, progress) =>
                    {
                        CreateMessageList(progress);
                        return true;
                    },
                    (obj) =>
                    {
                        Log.Debug("finish called");
                        OnPropertyChanged("");
                    },
                    (obj) =>
                    {
                    },
                    _SelectedMessage);
            Response = "";
            OnPropertyChanged("");
        }

        public int RepeatTime
        {
            get
            {
                return _RepeatTime;
            }
            set
            {
                SetProperty(ref _RepeatTime, value);
            }
        }

        public bool AutoRepeat
        {
            get
            {
                return _AutoRepeat;
            }
            set
            {
                SetProperty(ref _AutoRepeat, value);
            }
        }
        /// <summary>
        /// Each true call adds one subscription to both events and each false call removes one, so
        /// calls must stay balanced: Close removes them, Open adds them back for a kept USB choice,
        /// and the USB setter acts only on a real change.
        /// </summary>
        void EnableUSB(bool enable)
        {
            if (enable)
            {
                Communicator.Instance.MessageTimeout += Instance_MessageTimeout;
                Communicator.Instance.IncomingMessage += Instance_IncomingMessage;
            }
            else
            {
                Communicator.Instance.MessageTimeout -= Instance_MessageTimeout;
                Communicator.Instance.IncomingMessage -= Instance_IncomingMessage;
            }
        }

        void Instance_IncomingMessage(ICommsMessage m)
        {
            // The update to the bound Response is moved to the main thread. Text is written only
            // while Response is empty, so an incoming message shows only when nothing else has
            // been reported since the last clear.
            Xamarin.Essentials.MainThread.BeginInvokeOnMainThread(() =>
            {
                if (string.IsNullOrEmpty(Response))
                {
                    Response = Response + "Incoming Message: " + Environment.NewLine + m.ResponseAsString + Environment.NewLine;
                }
            });
        }

        void Instance_MessageTimeout(ICommsMessage m)
        {
            Xamarin.Essentials.MainThread.BeginInvokeOnMainThread(() =>
            {
                // Appends rather than replaces, so earlier lines from the same send stay visible.
                Response = Response + "Message fail: timeout" + Environment.NewLine;
            });
        }

        public override void Close()
        {
            // Removed whatever the USB setting, so a closed page gets no Communicator events.
            EnableUSB(false);
            if (ComplianceData.Globals.IsEnforcer)
            {
                PingEnforcer.Instance.OverrideLidControlNFCClose = false;
            }

            base.Close();
        }

        /// <summary>
        /// Filtering runs on every get and returns a new list. USB keeps rows marked OnEnforcer,
        /// NFC drops rows marked OnEnforcerOnly, and a filter other than None then keeps rows whose
        /// AppliesTo matches. Example: a message implementing IEnforcerMessage shows under USB but
        /// not NFC, while one with neither enforcer interface shows only under NFC. Returns null
        /// until CreateMessageList has run.
        /// </summary>
        public List<MessageTable> Messages
        {
            get
            {
                if (_table == null) return _table;
                List<MessageTable> list = _table;

                if (USB)
                {
                    list = _table.Where(f => f.OnEnforcer).ToList();
                } else
                {
                    list = _table.Where(f => !f.OnEnforcerOnly).ToList();
                }

                if (SelectedFilter != null && SelectedFilter.Label != "None")
                {
                    list = list.Where(f => f.AppliesTo == SelectedFilter.AppliesTo).ToList();
                }
                return list; 
            }
            set
            {
                _table = value;
            }
        }

        bool _USB;

        public bool USB
        {
            get
            {
                return _USB;
            }
            set
            {
                // On a real change this refreshes Messages for the other transport, clears the
                // selection because it may not be in the new list, and swaps the Communicator
                // subscriptions.
                if (SetProperty(ref _USB, value))
                {
                    OnPropertyChanged("Messages");
                    SelectedMessage = null;
                    EnableUSB(USB);
                }
            }
        }

        MessageTable _SelectedMessage;

        public MessageTable SelectedMessage
        {
            get
            {
                return _SelectedMessage;
            }
            set
            {
                // Raises a change for each property derived from the selection and checks Send's
                // CanExecute again.
                if (SetProperty(ref _SelectedMessage, value))
                {
                    OnPropertyChanged("SelectedMessageLabel");
                    OnPropertyChanged("SelectedMessageCommand");
                    OnPropertyChanged("ShowStringEntry");
                    OnPropertyChanged("ShowSendable");
                    OnPropertyChanged("EntryPrompt");
                    Send.ChangeCanExecute();
                }
            }
        }

        public string SelectedMessageLabel
        {
            get
            {
                if (SelectedMessage != null)
                {
                    return SelectedMessage.Label;
                }
                return "";
            }
        }

        public string SelectedMessageCommand
        {
            get
            {
                if (SelectedMessage != null)
                {
                    return SelectedMessage.CommandAsString;
                }
                return "";
            }
        }

        public bool ShowStringEntry
        {
            get
            {
                // Both this and ShowSendable depend only on Sendable; no selection gives false.
                return SelectedMessage?.Sendable == true;
            }
        }

        string _StringEntry;

        public string StringEntry
        {
            get
            {
                return _StringEntry;
            }
            set
            {
                SetProperty(ref _StringEntry, value);
            }
        }

        public string EntryPrompt
        {
            get
            {
                // The checks follow the same order as the branches in PrepareMessage, so the
                // prompt matches how StringEntry will be read: a block count for BulkTest, plain
                // text for string messages and MessageDataIsText, otherwise hex byte pairs.
                if (SelectedMessage != null)
                {
                    if (SelectedMessage.Message is CommonComms.BulkTest) return "Number of Blocks";
                    if (SelectedMessage.StringMessage) return "Enter string";
                    if (SelectedMessage.Message is MessageDataIsText) return "Enter string";
                    return "Enter hex string";
                }
                return "";
            }
        }

        public bool ShowSendable
        {
            get
            {
                return SelectedMessage?.Sendable == true;
            }
        }

        bool _SendData;

        /// <summary>
        /// In PrepareMessage, true fills the message from StringEntry and sets Sending; false
        /// clears Data and turns Sending off.
        /// </summary>
        public bool SendData
        {
            get
            {
                return _SendData;
            }
            set
            {
                SetProperty(ref _SendData, value);
            }
        }

        List<FilterOptions> _filters;

        /// <summary>
        /// Built once in CreateMessageList; its first entry is always the None option.
        /// </summary>
        public List<FilterOptions> Filters
        {
            get { return _filters; }
            set { _filters = value; }
        }

        FilterOptions _selectedFilter;

        public FilterOptions SelectedFilter
        {
            get
            {
                return _selectedFilter;
            }
            set
            {
                // On a change this refreshes the filtered list and clears the selection, which may
                // have been filtered out.
                if (SetProperty(ref _selectedFilter, value))
                {
                    OnPropertyChanged("Messages");
                    OnPropertyChanged("SelectedFilterLabel");
                    SelectedMessage = null;
                }
            }
        }

        public string SelectedFilterLabel
        {
            get
            {
                if (SelectedFilter == null)
                {
                    return "";
                }
                return SelectedFilter.Label;
            }
        }

        List<MessageTable> _table;

        /// <summary>
        /// The table and filters are built only once per instance; later opens skip the scan but
        /// still reset the filter. The scan walks every type in every loaded assembly, keeps those
        /// assignable to CommsMessage, and creates each with its parameterless constructor. A type
        /// that cannot be created or whose Command is 0 throws, and the catch logs it and skips it.
        /// </summary>
        void CreateMessageList(IProgress<double> progress)
        {
            if (_table == null || _filters == null)
            {
                _table = new List<MessageTable>();
                _filters = new List<FilterOptions>();
                _filters.Add(new FilterOptions { Label = "None", AppliesTo = "" });

                var alltypes = AppDomain.CurrentDomain.GetAssemblies()
                    .SelectMany(domainAssembly => domainAssembly.GetTypes(), (domainAssembly, assemblyType) => new { domainAssembly, assemblyType })
                    .Where(b => typeof(CommonComms.CommsMessage).IsAssignableFrom(b.assemblyType))
                    .Select(b => b.assemblyType)
                    .ToArray();

                int count = 0;
                foreach (var m in alltypes)
                {
                    // Progress is reported before the increment, so with 4 types the values are 0,
                    // 0.25, 0.5 and 0.75.
                    progress.Report((double)count / alltypes.Length);
                    count++;

                    try
                    {
                        var p = (CommonComms.CommsMessage)Activator.CreateInstance(m);
                        if (p.Command == 0)
                        {
                            // Throwing sends a zero command to the same catch and log as a failed
                            // construction.
                            throw new Exception("Command 0");
                        }
                        Log.Debug("Message " + p.GetType().Assembly.FullName);
                        // The first part of the namespace (the message's part) becomes the filter
                        // group, e.g. "USBComms" gives "Enforcer" and "CommonComms" gives "All".
                        string applies_to = p.GetType().Namespace.Split('.')[0];
                        if ("CommonComms".Equals(applies_to)) applies_to = "All";
                        if ("USBComms".Equals(applies_to)) applies_to = "Enforcer";

                        var entry = new MessageTable
                        {
                            Command = p.Command,
                            Message = p,
                            AppliesTo = "(" + applies_to + ")"
                        };

                        // Filters are de-duplicated by AppliesTo, giving one per namespace group,
                        // and the label drops the parentheses. Example: a type in namespace
                        // CommonComms.X gives row AppliesTo "(All)" and a filter labelled "All".
                        var check = _filters.FirstOrDefault(f => f.AppliesTo == "(" + applies_to + ")");
                        if (check == null)
                        {
                            _filters.Add(new FilterOptions
                            {
                                AppliesTo = "(" + applies_to + ")",
                                Label = applies_to
                            });
                        }

                        // IEnforcerMessage is checked second and sets both flags, so a type
                        // implementing both interfaces ends up enforcer-only.
                        if (p is IAlsoEnforcerMessage) entry.OnEnforcer = true;
                        if (p is IEnforcerMessage)
                        {
                            entry.OnEnforcer = true;
                            entry.OnEnforcerOnly = true;
                        }
                        if (p is CommonComms.SendableCommsMessage) entry.Sendable = true;
                        if (p is CommonComms.StringResponseMessage) entry.StringMessage = true;
                        _table.Add(entry);
                        Log.Debug("Adding message " + m.Name + " with command " + p.Command.ToString("X2") + " to command table");
                    }
                    catch (Exception e)
                    {
                        Log.Error("Cannot add message " + m.Name + " " + e.Message);
                    }
                }
            }
            // Open nulled the filter field, so this setter always sees a change and raises the
            // Messages refresh.
            SelectedFilter = _filters[0];
        }

        string _Response;

        public string Response
        {
            get
            {
                return _Response;
            }
            set
            {
                SetProperty(ref _Response, value);
            }
        }

        public Command Send { get; set; }

        /// <summary>
        /// Spaces are removed anywhere in the string, then each pair of characters is parsed as one
        /// hex byte. Example: " 0a 1F " becomes "0a1F" and gives {0x0A, 0x1F}, while "ABC" throws
        /// because its length is odd. A non-hex pair makes Byte.Parse throw, and PrepareMessage's
        /// catch puts either message into Response.
        /// </summary>
        byte[] ConvertStringToByteArray(string s)
        {
            s = s.Trim();
            s = s.Replace(" ", "");
            if (s.Length % 2 != 0)
            {
                throw new Exception("Invalid hex string - must be even number of hex digits");
            }
            var myByteArray = new byte[s.Length / 2];
            for (int i = 0; i < myByteArray.Length; i++)
            {
                string char2 = s.Substring(i * 2, 2);
                myByteArray[i] = Byte.Parse(char2, System.Globalization.NumberStyles.HexNumber, System.Globalization.CultureInfo.InvariantCulture);
            }
            return myByteArray;
        }
        
        /// <summary>
        /// Changes the single message instance held by the table row, so settings from one send
        /// stay on it unless they are set again here. Returns null with a reason in Response when
        /// the entry text does not parse, and null with no reason when nothing is selected.
        /// </summary>
        ICommsMessage PrepareMessage()
        {
            if (SelectedMessage != null)
            {
                // Cleared for each send, so the output covers only this send.
                Response = "";
                if (SelectedMessage.Sendable)
                {
                    if (SendData)
                    {                         
                        // Only block 0 is filled here; PrepareNFCMessages adds the other blocks,
                        // while the USB path queues just this one.
                        if (SelectedMessage.Message is CommonComms.BulkTest)
                        {
                            if (!Int32.TryParse(StringEntry, out _number_of_bulks))
                            {
                                Response = "Invalid number of blocks";
                                return null;
                            }
                            (SelectedMessage.Message as CommonComms.BulkTest).FillTestData(0);
                            (SelectedMessage.Message as CommonComms.SendableCommsMessage).Sending = true;
                        }
                        else if (SelectedMessage.StringMessage)
                        {
                            (SelectedMessage.Message as CommonComms.StringResponseMessage).Setting = StringEntry;
                            (SelectedMessage.Message as CommonComms.SendableCommsMessage).Sending = true;
                        }
                        else
                        {
                            // Data is assigned only if the conversion succeeds, and SendRaw and
                            // Sending are set after it, so a parse failure leaves the flags as
                            // they were. MessageDataIsText converts the text using its TextLength;
                            // other messages take hex.
                            try
                            {
                                if (SelectedMessage.Message is MessageDataIsText)
                                {
                                    (SelectedMessage.Message as CommonComms.SendableCommsMessage).Data = CommonComms.StringExtensions.GetBytes(StringEntry, (SelectedMessage.Message as MessageDataIsText).TextLength);
                                }
                                else
                                {
                                    (SelectedMessage.Message as CommonComms.SendableCommsMessage).Data = ConvertStringToByteArray(StringEntry);
                                }
                                (SelectedMessage.Message as CommonComms.SendableCommsMessage).SendRaw = true;
                                (SelectedMessage.Message as CommonComms.SendableCommsMessage).Sending = true;
                            }
                            catch (Exception x)
                            {
                                Response = x.Message + Environment.NewLine;
                                return null;
                            }
                        }
                    }
                    else
                    {
                        // Even when not sending data, BulkTest still needs a block count to decide
                        // how many block messages PrepareNFCMessages builds.
                        if (SelectedMessage.Message is CommonComms.BulkTest)
                        {
                            if (!Int32.TryParse(StringEntry, out _number_of_bulks))
                            {
                                Response = "Invalid number of blocks";
                                return null;
                            }
                        }
                        (SelectedMessage.Message as CommonComms.SendableCommsMessage).Sending = false;
                        (SelectedMessage.Message as CommonComms.SendableCommsMessage).Data = null;
                        if (SelectedMessage.Message is CommonComms.BulkTest)
                        {
                            (SelectedMessage.Message as CommonComms.BulkTest).Block = 0;
                        }
                    }
                }
                else
                {
                    // Non-sendable messages always go out with Data cleared, so nothing is left
                    // over from an earlier send.
                    SelectedMessage.Message.Data = null;
                }
                // The same instance is reused for every send of this row, so existing response
                // handlers are removed before this view subscribes again; both handlers also
                // unsubscribe themselves when they fire.
                SelectedMessage.Message.RemoveAllMessageResponseHandlers();
                SelectedMessage.Message.MessageResponse += Message_MessageResponse;
                SelectedMessage.Message.MessageFail += Message_MessageFail;
                return SelectedMessage.Message;
            }
            return null;
        }
         
        /// <summary>
        /// Appends the prepared message to the base list. For BulkTest it also adds new instances
        /// for blocks 1 up to _number_of_bulks - 1, each copying the first message's Sending mode.
        /// Example: entry 3 with SendData on sends test data for blocks 0, 1 and 2, while an entry
        /// of 1 or 0 adds no extra blocks.
        /// </summary>
        public override List<ICommsMessage> PrepareNFCMessages()
        {
            var messages = base.PrepareNFCMessages();
            _count_responses = 0;
            _expected_responses = 0;
            _received = new List<ICommsMessage>();
            var m = PrepareMessage();
            if (m != null)
            {
                messages.Add(m);

                if (m is CommonComms.BulkTest)
                {
                    for (int i = 1; i < _number_of_bulks; i++)
                    {
                        CommonComms.BulkTest newm = new CommonComms.BulkTest();
                        if ((m as CommonComms.SendableCommsMessage).Sending)
                        {
                            newm.Sending = true;
                            newm.FillTestData(i);
                        }
                        else
                        {
                            newm.Sending = false;
                            newm.Block = i;
                        }
                        newm.RemoveAllMessageResponseHandlers();
                        newm.MessageResponse += Message_MessageResponse;
                        newm.MessageFail += Message_MessageFail;
                        messages.Add(newm);
                    }
                }
            }
            else if (SelectedMessage == null)
            {
                Response = "No message selected!" + Environment.NewLine;
            }
            return messages;
        }

        void Message_MessageFail(ICommsMessage m, string why)
        {
            // Unsubscribes so a single subscription reports at most one failure.
            m.MessageFail -= Message_MessageFail;
            Response = Response + "Message fail: " + why + Environment.NewLine;
        }

        void Message_MessageResponse(ICommsMessage m)
        {
            m.MessageResponse -= Message_MessageResponse;
            _received.Add(m);
            _count_responses++;


            // Appends so a multi-block NFC send lists each reply in turn.
            Response = Response + "Message response OK" + Environment.NewLine + m.ResponseAsString + Environment.NewLine;

            // Only USB repeats from here; NFC repeats start from NFCClosed.
            if (AutoRepeat && USB)
            {
                DoAutoRepeat();
            }
        }

        int _counter;

        public int Counter
        {
            get
            {
                return _counter;
            }
            set
            {
                SetProperty(ref _counter, value);
                // CounterAsString is raised on every set, even when the value is unchanged.
                OnPropertyChanged("CounterAsString");
            }
        }

        public string CounterAsString
        {
            get
            {
                return Counter.ToString();
            }
        }

        /// <summary>
        /// Counts down from RepeatTime once per second. Example: RepeatTime 3 shows 2, 1 and then
        /// 0, and at 0 Send runs and the timer stops because the callback returns false. With
        /// RepeatTime 0 the first tick makes Counter -1, so nothing is sent and the timer stops.
        /// Turning AutoRepeat off ends the timer at its next tick without sending.
        /// </summary>
        void DoAutoRepeat()
        {
            Counter = RepeatTime;
            Device.StartTimer(new TimeSpan(0, 0, 1), () =>
            {
                if (AutoRepeat)
                {
                    Counter--;

                    if (Counter == 0)
                    {
                        Send.Execute(null);
                    }
                }
                return (Counter > 0) && AutoRepeat;
            });
        }

        /// <summary>
        /// Starts the next NFC repeat on every close, whether or not the exchange failed.
        /// </summary>
        public override void NFCClosed(ICommsMessage failMessage)
        {
            base.NFCClosed(failMessage);
            if (AutoRepeat)
            {
                DoAutoRepeat();
            }
        }
    }

    /// <summary>
    /// AppliesTo holds the group in parentheses, matched against MessageTable.AppliesTo; the None
    /// entry has an empty AppliesTo and Messages skips it by its label.
    /// </summary>
    public class FilterOptions
    {
        public string Label { get; set; }
        public string AppliesTo { get; set; }
    }

    /// <summary>
    /// One row per created message type. Message is the single shared instance that PrepareMessage
    /// sets up and sends. Command is copied when the row is built, while CommandAsString reads
    /// Message.Command each time as two uppercase hex digits, so 10 gives "0A".
    /// </summary>
    public class MessageTable
    {
        public Byte Command { get; set; }
        public CommonComms.CommsMessage Message { get; set; }
        public bool Sendable { get; set; }
        public bool StringMessage { get; set; }
        public bool OnEnforcer { get; set; }
        public bool OnEnforcerOnly { get; set; }
        public string AppliesTo { get; set; }

        public string Label
        {
            get
            {
                return Message.GetType().Name;
            }
        }
        
        public string CommandAsString
        {
            get
            {
                return Message.Command.ToString("X2");
            }
        }
    }
}
