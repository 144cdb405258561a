/*
 * Bridges Android NFC tag discovery to the app's own read, verify and write flow. StartAsync
 * registers intent filters and tech lists, then turns on foreground dispatch so tag intents reach
 * MainActivity. Those intents arrive through ProcessIntent or StartAsync and go to _ParseMessage,
 * which turns the tag into a CYDAVIANfcTag. _ProcessTag then acts on the shared _operationStatus:
 * in Normal status it reports the tag to the control service, in Verify status it hands the tag
 * back, and in Write status it writes or erases the tag. Verify and write are begun by callers and
 * end either by a call or by a tag, and either way completion is published through MessagingCenter
 * on the main thread.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Threading.Tasks;
using Android.App;
using Android.Content;
using Android.Nfc;
using Android.OS;
using Android.Nfc.Tech;
using Xamarin.Forms;
using Plugin.CurrentActivity;
using Xamarin.Essentials;
using Android.Provider;
using Java.IO;
using Java.Lang;
using Android.Util;

namespace DORMEVEX.Droid
{
    /// <summary>
    /// Implements both handler interfaces. Callers must call StartAsync before tags are dispatched,
    /// and pair ResumeAsync and SleepAsync with the activity's foreground state.
    /// </summary>
    public class CYDAVIANfcHandler : IVIKINfcHandler, IVIKIHandler
    {
        #region constants

        /// <summary>
        /// Log tag.
        /// </summary>
        const string TAG = "CYDAVIANfcHandler";

        #endregion

        #region fields

        /// <summary>
        /// DORMEVEX application settings.
        /// </summary>
        private IVIKIAppSettings _appSettings;

        /// <summary>
        /// DORMEVEX device.
        /// </summary>
        private IVIKIDevice _device;

        /// <summary>
        /// Worker service used to control the DORMEVEX device.
        /// </summary>
        private IVIKINfcControlService _nfcControlService;

        /// <summary>
        /// Logger object.
        /// </summary>
        private IVIKILogger<CYDAVIANfcHandler> _logger;

        /// <summary>
        /// Nfc context.
        /// </summary>
        private Context _context;

        /// <summary>
        /// Set and read by StartAsync and StopAsync so that repeated calls do nothing. It is
        /// volatile because those calls may come from different threads.
        /// </summary>
        private volatile bool _started;
        /// <summary>
        /// Whether foreground dispatch was enabled. It is only changed inside main-thread
        /// callbacks, so it lags behind the calls that queue them.
        /// </summary>
        private bool _nfcStarted;
        /// <summary>
        /// Passed as an array to EnableForegroundDispatch. After StartAsync it holds two
        /// ACTION_TECH_DISCOVERED filters and one ACTION_NDEF_DISCOVERED filter for the app's MIME
        /// type.
        /// </summary>
        private List<IntentFilter> _intentFilters = new List<IntentFilter>();
        /// <summary>
        /// Each inner array lists techs that must all be present, and a tag matches if any inner
        /// array matches. StartAsync adds one array for NdefFormatable and one for Ndef.
        /// </summary>
        private List<string[]> _techLists = new List<string[]>();

        /// <summary>
        /// State of the operation machine. Normal moves to Verify or Write through the Begin
        /// methods and goes back to Normal only inside the main-thread callbacks of
        /// _EndVerifyOperation and _EndWriteOperation.
        /// </summary>
        private CYDAVIANfcOperationStatus _operationStatus = CYDAVIANfcOperationStatus.Normal;
        // default operation status
        private const CYDAVIANfcOperationStatus _defaultOperationStatus = CYDAVIANfcOperationStatus.Normal;
        /// <summary>
        /// Payload for the pending write. A null value in Write status makes _ProcessTag erase the
        /// tag instead of writing it.
        /// </summary>
        private CYDAVIANfcTag _tagToWrite;

        #endregion

        #region constructors / destructors

        /// <summary>
        /// Constructor.
        /// </summary>
        /// <param name="appSettings">DORMEVEX application settings.</param>
        /// <param name="device">DORMEVEX device.</param>
        /// <param name="nfcControlService">Worker service used to operate the device.</param>
        /// <param name="logger">Logger object.</param>
        /// <param name="context">Nfc context.</param>
        public CYDAVIANfcHandler(IVIKIAppSettings appSettings,
            IVIKIDevice device,
            IVIKINfcControlService nfcControlService,
            IVIKILogger<CYDAVIANfcHandler> logger,
            Context context)
        {
            // Assign properties.
            _appSettings = appSettings;
            _device = device;
            _nfcControlService = nfcControlService;
            _logger = logger;
            _context = context;
        }

        #endregion

        #region public methods

        /// <summary>
        /// Starts this instance.
        /// </summary>
        public async Task StartAsync()
        {
            // A second StartAsync without a StopAsync in between returns at once, so filters are
            // not added twice.
            if (_started)
                return;

            _logger.Trace("CYDAVIANfcHandler - Starting.");

            _started = true;

            // Filters must be registered before _StartNfc reads them. At this point _nfcStarted is
            // still false, so the _RestartNfcIfStarted call inside each listener method does
            // nothing.
            _AddNdefFormatableListener();
            _AddNdefListener();
            _AddMimeTypeListener("application/vikiknows.com");
            _StartNfc();

            // A launch from history has its stale intent replaced and is skipped. Otherwise the
            // activity's current intent is parsed, which covers a tag that launched the app.
            if (!_RecycledIntent())
            {
                var parsed = await _ParseMessage(_GetIntent());
                if (parsed)
                {
                    _logger.Info($"{TAG} - Intent processed - result: {parsed}.");
                    // Reset the intent so we don't parse it on resume after activation
                    _SetIntent(new Intent());
                }
            }

            _logger.Trace("CYDAVIANfcHandler - Started.");
        }

        /// <summary>
        /// Stops this instance.
        /// </summary>
        public Task StopAsync()
        {
            if (!_started)
                return Task.CompletedTask;

            _logger.Trace("CYDAVIANfcHandler - Stopping.");

            // Only foreground dispatch is turned off. The registered filters stay in the lists, so
            // the next StartAsync adds duplicates only if _started was reset by this call.
            _StopNfc();

            _started = false;

            _logger.Trace("CYDAVIANfcHandler - Stopped.");

            return Task.CompletedTask;
        }

        public Task ResumeAsync()
        {
            _logger.Trace("CYDAVIANfcHandler - Resuming.");

            // Foreground dispatch only applies while the activity is in front, so SleepAsync drops
            // it and this call restores it with the same filter lists.
            _StartNfc();

            _logger.Trace("CYDAVIANfcHandler - Resumed.");
            
            return Task.CompletedTask;
        }

        public Task SleepAsync()
        {
            _logger.Trace("CYDAVIANfcHandler - Sleeping.");

            _StopNfc();

            _logger.Trace("CYDAVIANfcHandler - Sleep.");

            return Task.CompletedTask;
        }

        /// <summary>
        /// Gets Nfc Info.
        /// </summary>
        public CYDAVIANfcInfo NfcInfo
        {
            get
            {
                // The adapter is looked up on each read, so the result follows the user switching
                // NFC on or off. Without an adapter all four flags are false. With one, the second
                // flag is the adapter's enabled state.
                var adapter = NfcAdapter.GetDefaultAdapter(_GetActivity());
                if (adapter != null)
                    return new CYDAVIANfcInfo(true, adapter.IsEnabled, true, true);
                return new CYDAVIANfcInfo(false, false, false, false);
            }
        }

        public void ShowSettings()
        {
            // Devices at JellyBean or later open the dedicated NFC settings screen. Older ones
            // open the general wireless settings.
            if (Build.VERSION.SdkInt >= BuildVersionCodes.JellyBean)
            {
                Intent intent = new Intent(@"android.settings.NFC_SETTINGS");
                _GetActivity().StartActivity(intent);
            }
            else
            {
                Intent intent = new Intent(@"android.settings.WIRELESS_SETTINGS");
                _GetActivity().StartActivity(intent);
            }
        }

        /// <summary>
        /// Read/write/verify operation status.
        /// </summary>
        public CYDAVIANfcOperationStatus OperationStatus {
            get {
                return _operationStatus;
            }
        }

        public void BeginReadOperation()
        {
            // Reading has no mode of its own: a tag seen in Normal status is handled directly by
            // _ProcessTag.
            throw new NotSupportedException();
        }

        public void EndReadOperation()
        {
            throw new NotSupportedException();
        }

        public void BeginVerifyOperation()
        {
            // Only one operation can be pending, so a verify can't start while a write is pending,
            // or the reverse.
            if (_operationStatus != CYDAVIANfcOperationStatus.Normal)
            {
                throw new InvalidOperationException($"{nameof(BeginVerifyOperation)}");
            }

            _operationStatus = CYDAVIANfcOperationStatus.Verify;
        }

        public void EndVerifyOperation()
        {
            if (_operationStatus != CYDAVIANfcOperationStatus.Verify)
            {
                throw new InvalidOperationException($"{nameof(EndVerifyOperation)}");
            }

            // Ending from the caller sends a completion message with a null tag. A tag handled in
            // Verify status sends the tag itself instead.
            _EndVerifyOperation(null);
        }

        public void BeginWriteOperation(CYDAVIANfcTag data)
        {
            if (_operationStatus != CYDAVIANfcOperationStatus.Normal)
            {
                throw new InvalidOperationException($"{nameof(BeginWriteOperation)}");
            }
            // The payload is stored before the status changes. If BeginWriteOperation is called
            // with null, the next tag is erased.
            _tagToWrite = data;
            _operationStatus = CYDAVIANfcOperationStatus.Write;
        }

        public void EndWriteOperation()
        {
            if (_operationStatus != CYDAVIANfcOperationStatus.Write)
            {
                throw new InvalidOperationException($"{nameof(BeginWriteOperation)}");
            }
            // Ending from the caller sends a null tag in the completion message. A failed tag
            // write sends a tag whose Id and LocationUID are null.
            _EndWriteOperation(null);
        }

        /// <summary>
        /// Processes the intent received.
        /// </summary>
        /// <param name="intent">Intent object.</param>
        /// <returns>Task object.</returns>
        protected async Task<bool> OnProcessIntent(Intent intent)
        {
            _logger.Info("CYDAVIANfcHandler - Intent received.");

            // The intent is stored on the activity first, so an intent that is not parsed now
            // stays for StartAsync to read through _GetIntent.
            _SetIntent(intent);

            var parsed = await _ParseMessage(intent);
            if (parsed)
            {
                _logger.Info($"{TAG} - Intent processed - result: {parsed}.");
                // Reset the intent so we don't parse it on resume after activation
                _SetIntent(new Intent());
            }
    
            // This is false for a null action, for an unrecognised tag, and for a handled verify,
            // since _ProcessTag only sets true in Normal status or after a successful write.
            return parsed;
        }


        /// <summary>
        /// Processes the received NFC Tag during a verify operation.
        /// </summary>
        /// <param name="tag">NFC Tag object.</param>
        public void _EndVerifyOperation(CYDAVIANfcTag tag)
        {
            // Ends on the main thread, where the UI begins and ends operations, so a tag and the
            // UI cannot both end the same verify: only a pending one ends, once.
            MainThread.BeginInvokeOnMainThread(() =>
            {
                if (_operationStatus != CYDAVIANfcOperationStatus.Verify)
                    return;

                // Reset the operation status.
                _operationStatus = CYDAVIANfcOperationStatus.Normal;

                // Inform external classes.
                MessagingCenter.Send<CYDAVIANfcHandler, CYDAVIANfcTag>(this, "NfcVerifyOperationCompleted", tag);
            });
        }

        /// <summary>
        /// Ends on the main thread, as verify does. The status is reset before the message is
        /// sent, so a subscriber can begin a new operation from inside its handler.
        /// </summary>
        public void _EndWriteOperation(CYDAVIANfcTag tag)
        {
            MainThread.BeginInvokeOnMainThread(() =>
            {
                if (_operationStatus != CYDAVIANfcOperationStatus.Write)
                    return;

                // The payload is cleared only here, on the main thread, after _ProcessTag has
                // already copied its LocationUID into the completion tag.
                _tagToWrite = null;
                // Reset the operation status.
                _operationStatus = CYDAVIANfcOperationStatus.Normal;

                // Inform external classes.
                MessagingCenter.Send<CYDAVIANfcHandler, CYDAVIANfcTag>(this, "NfcWriteOperationCompleted", tag);
            });
        }
        /// <summary>
        /// Failures to find the tag throw instead of returning false, so they surface through the
        /// awaiting _ProcessTag and _ParseMessage tasks. I/O failures are caught later and come
        /// back as false.
        /// </summary>
        private Task<bool> _Write(Intent intent, CYDAVIANfcTag tagToWrite)
        {
            if (intent == null)
            {
                throw new InvalidOperationException("Failed to write tag, received null intent.");
            }

            // The tag comes from the NfcAdapter.ExtraTag extra, which the system fills in through
            // the mutable PendingIntent from _GetPendingIntent.
            var tag = CYDAVIAIntentExtensions.GetParcelableExtra(intent, NfcAdapter.ExtraTag, Class.FromType(typeof(Tag))) as Tag;
            if (tag == null)
            {
                throw new InvalidOperationException("Failed to write tag, tag is null.");
            }

            // The message has exactly one record, built from the payload by
            // CYDAVIANfcNdef.ToCydaviaNfcRecord.
            var records = new[] { CYDAVIANfcNdef.ToCydaviaNfcRecord(tagToWrite) };
            return _WriteNdefMessage(new NdefMessage(records), tag);
        }

        private Task<bool> _MakeReadOnly(Intent intent)
        {
            if (intent == null)
            {
                throw new InvalidOperationException("Failed to make tag read only, received null intent.");
            }

            var tag = CYDAVIAIntentExtensions.GetParcelableExtra(intent, NfcAdapter.ExtraTag, Java.Lang.Class.FromType(typeof(Tag))) as Tag;
            if (tag == null)
            {
                throw new InvalidOperationException("Failed to make tag read only, tag is null.");
            }

            // Tag I/O blocks, so it runs on a pool thread. Only Java.IO.IOException is caught, and
            // any other exception faults the returned task.
            return Task.Run<bool>(() =>
            {
                bool result = false;
                try
                {
                    Ndef ndef = Ndef.Get(tag);
                    if (ndef != null)
                    {
                        ndef.Connect();
                        // A tag that is already not writable reports an error and the method
                        // returns false, without trying MakeReadOnly.
                        if (!ndef.IsWritable)
                        {
                            _logger.Error("CYDAVIANfcHandler - Tag is not writable");
                        }

                        else if (ndef.CanMakeReadOnly())
                        {
                            // MakeReadOnly's own boolean becomes the result. The result stays
                            // false on every other path, including the IOException catch.
                            result = ndef.MakeReadOnly();
                            if (result)
                                _logger.Info("CYDAVIANfcHandler - Tag is read only.");
                            else
                                _logger.Error("CYDAVIANfcHandler - Tag can not be made read only.");
                        }
                        else
                        {
                            _logger.Error("CYDAVIANfcHandler - Tag can not be made read only.");
                        }
                    }
                    else
                    {
                        _logger.Error("CYDAVIANfcHandler - Tag is not NDEF.");
                    }
                }
                catch (Java.IO.IOException ex)
                {
                    _logger.Error("CYDAVIANfcHandler - Failed to make tag read only.", ex);
                }

                return result;
            });
        }

        private Task<bool> _Erase(Intent intent)
        {
            if (intent == null)
            {
                throw new InvalidOperationException("Failed to erase tag, received null intent.");
            }

            var tag = CYDAVIAIntentExtensions.GetParcelableExtra(intent, NfcAdapter.ExtraTag, Java.Lang.Class.FromType(typeof(Tag))) as Tag;
            if (tag == null)
            {
                throw new InvalidOperationException("Failed to erase tag, tag is null.");
            }

            // Erasing writes one TNF_EMPTY record with empty type, id and payload, which replaces
            // any previous content through the same path used for writes.
            var records = new[] { new NdefRecord(NdefRecord.TnfEmpty, new byte[] { }, new byte[] { }, new byte[] { }) };
            return _WriteNdefMessage(new NdefMessage(records), tag);
        }

        private Task<bool> _WriteNdefMessage(NdefMessage message, Tag tag)
        {
            // Runs blocking tag I/O on a pool thread. Each connection is closed in a finally
            // block, so an early return or an exception still releases the tag.
            return Task.Run<bool>(() =>
            {
                try
                {
                    var ndef = Ndef.Get(tag);
                    // A tag that already has NDEF is written in place. The NdefFormatable path
                    // below is only tried when Ndef.Get returns null.
                    if (ndef != null)
                    {
                        try
                        {
                            ndef.Connect();
                            // READ ONLY CHECK
                            if (!ndef.IsWritable)
                            {
                                _logger.Error($"{TAG} - Tag is read only.");
                                return false;
                            }

                            // The serialized message must fit the tag. For example, a 200-byte
                            // message on a tag with MaxSize 137 logs both numbers and returns
                            // false without writing.
                            var size = message.ToByteArray().Length;
                            if (ndef.MaxSize < size)
                            {
                                _logger.Error($"{TAG} - Tag capacity is {ndef.MaxSize} bytes, message is {size} bytes.");
                                return false;
                            }
                            ndef.WriteNdefMessage(message);
                            _logger.Info("CYDAVIANfcHandler - Tag write succeeded.");
                            return true;
                        }
                        finally
                        {
                            ndef.Close();
                        }
                    }

                    // Write for tags which are not ndef formatted
                    var formatable = NdefFormatable.Get(tag);
                    if (formatable != null)
                    {
                        try
                        {
                            formatable.Connect();
                            // Format both formats the tag for NDEF and writes the message in one
                            // step.
                            formatable.Format(message);
                            _logger.Info("CYDAVIANfcHandler - Tag write succeeded.");
                            return true;
                        }
                        finally
                        {
                            formatable.Close();
                        }
                    }

                    // Reached when the tag exposes neither Ndef nor NdefFormatable.
                    _logger.Error("CYDAVIANfcHandler - Tag doesn't support NDEF");
                    return false;
                }
                catch (global::Android.Nfc.FormatException e)
                {
                    _logger.Error("CYDAVIANfcHandler - Tag write failed (format error): " + e.Message + ".");
                }
                catch (TagLostException e)
                {
                    // TagLostException is a subclass of IOException, so this catch has to come
                    // before the IOException catch to log the specific cause.
                    _logger.Error("CYDAVIANfcHandler - Tag write failed (tag lost): " + e.Message + ".");
                }
                catch (IOException e)
                {
                    _logger.Error("CYDAVIANfcHandler - Tag write failed (IO error): " + e.Message + ".");
                }

                // Every caught failure ends here as false, so _ProcessTag reports a failed write.
                return false;
            });
        }

        private void _RestartNfcIfStarted()
        {
            // While dispatch is off, changes to the filters are just stored and take effect at the
            // next _StartNfc.
            if (!_nfcStarted) 
                return;

            // Both calls queue work on the main thread in order, so the disable runs before the
            // enable picks up the changed lists.
            _StopNfc();
            _StartNfc();
        }

        private void _StartNfc()
        {
            // Foreground dispatch has to be changed on the main thread, so this work is queued and
            // runs after the method returns.
            MainThread.BeginInvokeOnMainThread(() =>
            {
                var nfcAdapter = NfcAdapter.GetDefaultAdapter(_context);
                // A finishing activity is skipped, so dispatch is not bound to an activity that is
                // going away.
                if ((nfcAdapter != null) && !_GetActivity().IsFinishing)
                {
                    try
                    {
                        var filters = _intentFilters.ToArray();
                        var techLists = _techLists.ToArray();
                        // With both lists empty, dispatch is not enabled, but _nfcStarted is still
                        // set, so later listener changes trigger a restart.
                        if (filters.Length != 0 || techLists.Length != 0)
                        {
                            nfcAdapter.EnableForegroundDispatch(_GetActivity(), _GetPendingIntent(), filters, techLists);
                        }
                        _nfcStarted = true;
                    }
                    catch (Java.Lang.IllegalStateException ex)
                    {
                        // The exception is logged and _nfcStarted stays unchanged.
                        Log.Warn(TAG, "Illegal State Exception starting NFC. Assuming application is terminating.");
                    }
                }
            });
        }


        private void _StopNfc()
        {
            Log.Debug(TAG, "stopNfc");
            MainThread.BeginInvokeOnMainThread(() =>
            {
                var nfcAdapter = NfcAdapter.GetDefaultAdapter(_context);
                if (nfcAdapter != null)
                {
                    try
                    {
                        // On success _nfcStarted becomes false. If this throws, the flag keeps its
                        // old value.
                        nfcAdapter.DisableForegroundDispatch(_GetActivity());
                        _nfcStarted = false;
                    }
                    catch (Java.Lang.IllegalStateException ex)
                    {
                        Log.Warn(TAG, "Illegal State Exception stopping NFC. Assuming application is terminating.");
                    }
                }
            });
        }

        private Activity _GetActivity()
        {
            // The activity is resolved on each call, so these helpers always act on whichever
            // activity is current at that moment.
            return CrossCurrentActivity.Current.Activity;
        }

        private Intent _GetIntent()
        {
            return _GetActivity().Intent;
        }

        private void _SetIntent(Intent intent)
        {
            _GetActivity().Intent = intent;
        }

        private PendingIntent _GetPendingIntent()
        {
            // SingleTop with ClearTop routes a tag intent to the existing MainActivity instead of
            // creating a new one.
            var intent = new Intent(_context, typeof(MainActivity));
            intent.AddFlags(ActivityFlags.SingleTop | ActivityFlags.ClearTop);
            // Mutable is needed so the NFC system can add the tag extras to the intent when it
            // fires. Request code 0 means repeated calls describe the same PendingIntent.
            return PendingIntent.GetActivity(_context, 0, intent, PendingIntentFlags.Mutable);
        }    

        private void _AddTagDiscoveredListener()
        {
            _AddTagFilter();
            _RestartNfcIfStarted();
        }

        private void _RemoveTagDiscoveredListener()
        {
            _RemoveTagFilter();
            _RestartNfcIfStarted();
        }

        private void _AddMimeTypeListener(string mimeType)
        {
            // The MIME type is checked before the try, so an empty type gives
            // ArgumentNullException rather than InvalidOperationException.
            if (string.IsNullOrEmpty(mimeType)) 
                throw new ArgumentNullException(nameof(mimeType));

            try
            {
                // Only an invalid type makes _CreateIntentFilter throw MalformedMimeTypeException,
                // and in that case no filter is added.
                _intentFilters.Add(_CreateIntentFilter(mimeType));
                _RestartNfcIfStarted();
            }
            catch (IntentFilter.MalformedMimeTypeException)
            {
                throw new InvalidOperationException("Invalid MIME Type " + mimeType + ".");
            }
        }

        private void _RemoveMimeTypeListener(string mimeType)
        {
            if (string.IsNullOrEmpty(mimeType))
                throw new ArgumentNullException(nameof(mimeType));

            _RemoveIntentFilter(mimeType);
            _RestartNfcIfStarted();
        }

        private void _AddNdefListener()
        {
            // Tech lists match on Java class names, so the managed type is converted to its Java
            // class name.
            _AddTechList(new[] { Java.Lang.Class.FromType(typeof(Ndef)).Name });
            _RestartNfcIfStarted();
        }

        private void _RemoveNdefListener()
        {
            _RemoveTechList(new[] { Java.Lang.Class.FromType(typeof(Ndef)).Name });
            _RestartNfcIfStarted();
        }

        private void _AddNdefFormatableListener()
        {
            _AddTechList(new[] { Java.Lang.Class.FromType(typeof(NdefFormatable)).Name });
            _RestartNfcIfStarted();
        }

        private void _AddToTechList(string[] techs)
        {
            _techLists.Add(techs);
        }

        private void _RemoveFromTechList(string[] techs)
        {
            // The list is rebuilt and assigned back rather than changed in place.
            _techLists = _techLists.RemoveWhere(item => Equals(item, techs)).ToList();
        }

        private void _RemoveIntentFilter(string mimeType)
        {
            _intentFilters = _intentFilters.RemoveWhere(item => string.Equals(item.GetDataType(0), mimeType)).ToList();
        }

        private IntentFilter _CreateIntentFilter(string mimeType)
        {
            // The filter matches ACTION_NDEF_DISCOVERED only for messages whose first record
            // carries this MIME type.
            var filter = new IntentFilter(NfcAdapter.ActionNdefDiscovered);
            filter.AddDataType(mimeType);
            return filter;
        }

        private void _AddTechList(string[] list)
        {
            // Each tech list comes with its own ACTION_TECH_DISCOVERED filter, so two tech
            // listeners produce two such filters.
            _AddTechFilter();
            _AddToTechList(list);
        }

        private void _RemoveTechList(string[] list)
        {
            _RemoveTechFilter();
            _RemoveFromTechList(list);
        }

        private void _AddTechFilter()
        {
            _intentFilters.Add(new IntentFilter(NfcAdapter.ActionTechDiscovered));
        }

        private void _RemoveTechFilter()
        {
            // Every ACTION_TECH_DISCOVERED filter is dropped at once, including ones added for
            // other tech lists.
            _intentFilters = _intentFilters.RemoveWhere(item => string.Equals(NfcAdapter.ActionTechDiscovered, item.GetAction(0))).ToList();
        }

        private void _AddTagFilter()
        {
            _intentFilters.Add(new IntentFilter(NfcAdapter.ActionTagDiscovered));
        }

        private void _RemoveTagFilter()
        {
            _intentFilters = _intentFilters.RemoveWhere(item => string.Equals(NfcAdapter.ActionTagDiscovered, item.GetAction(0))).ToList();
        }

        private Task<bool> _ParseMessage(Intent intent)
        {
            // The whole parse, including any tag write it triggers, runs on a pool thread.
            // Operation completions are marshalled back to the main thread by the _End methods.
            return Task.Run<bool>(async () =>
            {
                Log.Debug(TAG, "parseMessage " + intent);
                var action = intent.Action;
                Log.Debug(TAG, "action " + action);
                // An intent cleared with new Intent() has no action, so re-parsing a reset intent
                // returns false here.
                if (action == null)
                {
                    return false;
                }

                var result = false;

                var tag = (Tag)CYDAVIAIntentExtensions.GetParcelableExtra(intent, NfcAdapter.ExtraTag, Java.Lang.Class.FromType(typeof(Tag)));
                var messages = (IParcelable[])CYDAVIAIntentExtensions.GetParcelableArrayExtra(intent, NfcAdapter.ExtraNdefMessages, Java.Lang.Class.FromType(typeof(IParcelable)));

                // For an NDEF_DISCOVERED intent, the tag and the messages already in the intent
                // are combined into a CYDAVIANfcTag.
                if (action.Equals(NfcAdapter.ActionNdefDiscovered))
                {
                    var ndef = Ndef.Get(tag);
                    var cydaviaNfcData = CYDAVIANfcNdef.ToCydaviaNfcTag(CYDAVIANfcNdef.FromNdef(ndef, messages));
                    result = await _ProcessTag(intent, true, cydaviaNfcData);
                }
                else if (action.Equals(NfcAdapter.ActionTechDiscovered))
                {
                    var techList = tag.GetTechList();
                    // Each tech the tag reports is checked in order, and result holds the outcome
                    // of the last matching tech. For example, a tag listing NdefFormatable then
                    // Ndef is processed twice, and the Ndef outcome is returned.
                    foreach (var tech in techList)
                    {
                        Log.Debug(TAG, tech);

                        if (tech.Equals(Java.Lang.Class.FromType(typeof(NdefFormatable)).Name))
                        {
                            // A formatable tag has no NDEF data yet: during a write a tag made from its id
                            // is passed, so that it can be formatted and written; otherwise null is passed.
                            result = await _ProcessTag(intent, false, _operationStatus == CYDAVIANfcOperationStatus.Write ? CYDAVIANfcNdef.ToCydaviaNfcTag(new CYDAVIANfcNdef(tag.GetId(), techList, null, 0, true, false, null, null)) : null);
                        }

                        else if (tech.Equals(Java.Lang.Class.FromType(typeof(Ndef)).Name))
                        {
                            var ndef = Ndef.Get(tag);
                            var cydaviaNfcData = CYDAVIANfcNdef.ToCydaviaNfcTag(CYDAVIANfcNdef.FromNdef(ndef, messages));
                            result = await _ProcessTag(intent, false, cydaviaNfcData);
                        }
                    }
                }

                // This is a separate if rather than part of the chain above, but the actions are
                // different strings, so at most one branch runs.
                if (action.Equals(NfcAdapter.ActionTagDiscovered))
                {
                    result = await _ProcessTag(intent, false, null);
                }

                return result;
            });
        }

        private async Task<bool> _ProcessTag(Intent intent, bool mimeTypeEvent, CYDAVIANfcTag cydaviaNfcTag)
        {
            // A tag that could not be parsed, or that no branch produced, is ignored, and the
            // status does not change.
            if (cydaviaNfcTag == null)
                return false;

            var result = false;

            switch (_operationStatus)
            {
                case CYDAVIANfcOperationStatus.Normal:
                    _operationStatus = CYDAVIANfcOperationStatus.Normal;
                    // In Normal status the tag's LocationUID must have a value, because .Value is
                    // read directly. The activation is awaited before the vibration.
                    await _NfcDeviceActivatedAsync(cydaviaNfcTag.LocationUID.Value, cydaviaNfcTag.Id);
                    result = true;
                    Vibration.Vibrate();
                    break;

                case CYDAVIANfcOperationStatus.Verify:
                    // Completion is only queued to the main thread, and result stays false, so
                    // OnProcessIntent leaves the verify intent on the activity.
                    _EndVerifyOperation(cydaviaNfcTag);

                    Vibration.Vibrate();
                    break;

                case CYDAVIANfcOperationStatus.Write:
                    // A null payload, set by BeginWriteOperation(null), means erase.
                    if (_tagToWrite == null)
                    {
                        result = await _Erase(intent);
                    }
                    else
                    {
                        result = await _Write(intent, _tagToWrite);
                    }
                    if (result)
                    {
                        // The object initializer reads _tagToWrite now, before the queued callback
                        // in _EndWriteOperation clears it, so the location is kept in the message.
                        _EndWriteOperation(new CYDAVIANfcTag
                        {
                            Id = cydaviaNfcTag.Id,
                            LocationUID = _tagToWrite?.LocationUID
                        });

                        Vibration.Vibrate();
                    }
                    else
                    {
                        // On failure the operation still ends, but with an empty tag, and there is
                        // no vibration.
                        _EndWriteOperation(new CYDAVIANfcTag { Id = null, LocationUID = null });
                    }
                    break;

                // None is never set in the code shown, so a tag in that status is ignored.
                case CYDAVIANfcOperationStatus.None:
                    break;
            }
            return result;
        }

        /*
         * Check to see if the Activity is recycled and has an old
         * Intent from history (FLAG_ACTIVITY_LAUNCHED_FROM_HISTORY)
         *
         * We do this so that we don't process an old Intent as a new one
         * if the Activity has been destroyed in the background
         *
         * http://developer.android.com/guide/components/tasks-and-back-stack.html#Considerations
         */
        private bool _RecycledIntent()
        {
            var intent = _GetIntent();
            ActivityFlags flags = intent.Flags;
            // The LaunchedFromHistory bit is tested on its own, so other flags on the intent don't
            // affect the check.
            if ((flags & ActivityFlags.LaunchedFromHistory) == ActivityFlags.LaunchedFromHistory)
            {
                Log.Info(TAG, "Launched from history, killing recycled intent");
                // The old intent is replaced, so a later parse sees no action.
                _SetIntent(new Intent());
                return true;
            }
            return false;
        }
   
        /// <summary>
        /// Every exit point is logged, and failures are logged rather than thrown, so a
        /// Normal-status tag always counts as handled in _ProcessTag.
        /// </summary>
        private async Task _NfcDeviceActivatedAsync(Guid locationUID, string nfcDeviceId)
        {
            _logger.Info($"{TAG} - Begin NfcDeviceActivatedAsync for location {locationUID} with nfcDeviceId {nfcDeviceId}.");

            // Get the location where is located the nfc device. 
            var location = _appSettings.Locations.FirstOrDefault(l => l.Uid == locationUID);
            if (location != null)
            {
                // Get the token of the current session for this location.
                var tokens = await _appSettings.GetTokensAsync();
                // The session token is chosen by matching its URL to the location's URL, ignoring
                // case. With no match the activation is skipped.
                var token = tokens.FirstOrDefault(t => string.Equals(t.Url, location.Url, StringComparison.OrdinalIgnoreCase));
                if (token == null)
                {
                    _logger.Warn("CYDAVIANfcHandler - A valid token could not be found. Nfc device could not be activated.");
                    return;
                }

                // Tell the service.
                try
                {
                    // The call identifies this phone by _device.Uuid and the scanned tag by
                    // nfcDeviceId. A false return is only logged as a warning.
                    var result = await _nfcControlService.NfcDeviceActivatedAsync(location.Url, token.Token, _device.Uuid, nfcDeviceId);
                    if (!result)
                    {
                        _logger.Warn("CYDAVIANfcHandler - NfcDeviceActivated failed for location " + location.Url + ".");
                    }
                    else
                    {
                        _logger.Info("CYDAVIANfcHandler - NfcDeviceActivated succeeded for location " + location.Url + ".");
                    }
                }
                catch (System.Exception ex)
                {
                    _logger.Error("CYDAVIANfcHandler - NfcDeviceActivated failed.", ex);
                }
            }
            else
            {
                _logger.Warn("CYDAVIANfcHandler - Nfc device is not attached to a known location.");
            }

            _logger.Info($"{TAG} - End NfcDeviceActivatedAsync for location {locationUID} with nfcDeviceId {nfcDeviceId}.");
        }
        #endregion

        #nullable enable
        /// <summary>
        /// Entry point for tag intents delivered to the activity. It finds the registered handler
        /// through Resolver and only acts if that handler is this class.
        /// </summary>
        public static void ProcessIntent(Context context, Intent? intent)
        {
            try
            {
                var nfcHandler = Resolver.Resolve<IVIKINfcHandler>();
                if (nfcHandler is CYDAVIANfcHandler cydaviaNfcHandler)
                {
                    // The task is discarded, not awaited. This catch only sees exceptions thrown
                    // before OnProcessIntent's first await, and later failures stay inside the
                    // discarded task.
                    var _ = cydaviaNfcHandler.OnProcessIntent(intent); // process intent and reset if parsed
                }
            }
            catch (System.Exception e)
            {
                // Failures are logged with the Android logger and not rethrown, so the activity
                // keeps running.
                Log.Error(TAG, $"ProcessIntent failed: {e}.");
            }
        }
    }
}
