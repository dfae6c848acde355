/*
 * A WPF window that shows the traffic of one CommBase connection as a scrolling list of CommData
 * rows and lets the user send text commands by hand. It subscribes to the connection's transaction
 * event when built and unsubscribes on closing. The handler moves onto the UI thread, then splits
 * written or read bytes into rows of at most _maxLineWidth bytes, dropping the oldest row once
 * _maxLines is reached. SendCommand writes the typed text and then reads; if the port turns out to
 * be closed, it offers to reopen it, resend and close it again.
 */
using GarvoNia.Common.Util;
using System;
using System.Collections.ObjectModel;
using System.ComponentModel;
using System.Linq;
using System.Runtime.CompilerServices;
using System.Text;
using System.Timers;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Input;


namespace GarvoNia.Common.Communication.Sniffer
{
    /// <summary>
    /// Interaction logic for CommSnifferWindow.xaml
    /// </summary>
    public partial class CommSnifferWindow : Window
    {
        /// <summary>
        /// The watched connection, also locked while a manual command is written and read.
        /// </summary>
        CommBase _comm;

        /// <summary>
        /// Bound as the list's ItemsSource, so every add or remove here updates the view.
        /// </summary>
        ObservableCollection<CommData> _dataCollection = new ObservableCollection<CommData>();

        int _maxLineWidth = 500; // Number of chars to add per index in collection
        int _maxLines = 500; // Number of lines before removing first item

        public CommSnifferWindow(CommBase comm)
        {
            // Any exception during setup is caught and dropped, so construction never fails even
            // if a step such as the event subscription was not reached.
            try
            {
                InitializeComponent();

                _comm = comm;

                // Only the two known connection types set this label; any other CommBase subclass
                // leaves _commType unchanged.
                if (comm is CommSerial)
                {
                    _commType.Text = "CommSerial";
                }
                else if (comm is CommTCP)
                {
                    _commType.Text = "CommTCP";
                }

                _commPort.Text = comm.PortName;
                _listCommands.ItemsSource = _dataCollection;

                // The connection holds a reference to this window through the event until
                // Window_Closing removes it.
                _comm.ComPortTransactionOccured += CommPortTransactionEventHandler;
            }
            catch
            {
            }

        }

        /// <summary>
        /// Used when the event carries text instead of bytes; characters outside ASCII become '?'.
        /// </summary>
        void AddDataSent(string text, bool isManuallySent)
        {
            byte[] data = Encoding.ASCII.GetBytes(text);
            AddDataSent(data, isManuallySent);
        }

        /// <summary>
        /// Cuts the bytes into rows of at most _maxLineWidth, e.g. 1200 bytes with width 500 give
        /// rows of 500, 500 and 200; an empty array adds no row.
        /// </summary>
        public void AddDataSent(byte[] data, bool isManuallySent)
        {
            int index = 0;
            while (index < data.Length)
            {
                int length = Math.Min(_maxLineWidth, data.Length - index);

                CommData commData = new CommData();
                // Each new row takes the checkbox state at the time it is created, with an
                // indeterminate (null) state counted as false.
                commData.IsReplaceCrLf = _cbReplaceCRLF.IsChecked.HasValue ? _cbReplaceCRLF.IsChecked.Value : false;
                // A manual send adds comm_watcher_sent, which CommData shows as bold green-yellow.
                commData.DataType = CommData.Type.sent | (isManuallySent ? CommData.Type.comm_watcher_sent : 0);
                commData.AddData(SubArray(data, index, length));

                index += length;

                // The oldest row is removed before adding, so with one add per pass the count
                // never exceeds _maxLines.
                if (_dataCollection.Count() == _maxLines)
                {
                    _dataCollection.RemoveAt(0);
                }

                _dataCollection.Add(commData);

                if (_cbAutoScroll.IsChecked.HasValue)
                {
                    if (_cbAutoScroll.IsChecked.Value)
                    {
                        // Scrolls to the newest row after each chunk, only when the box is
                        // checked.
                        _listCommands.ScrollIntoView(_listCommands.Items[_listCommands.Items.Count - 1]);
                    }
                }
            }
        }

        /// <summary>
        /// The loop runs while index &lt; length, so length acts as an end position; the handler
        /// always passes 0 and the full array length.
        /// </summary>
        public void AddDataReceived(byte[] data, int startIndex, int length)
        {
            int index = startIndex;

            while (index < length)
            {
                int addLength = Math.Min(_maxLineWidth, length - index);

                CommData commData = new CommData();
                commData.IsReplaceCrLf = _cbReplaceCRLF.IsChecked.HasValue ? _cbReplaceCRLF.IsChecked.Value : false;
                commData.DataType = CommData.Type.received;
                commData.AddData(SubArray(data, index, addLength));

                index += addLength;

                if (_dataCollection.Count() == _maxLines)
                {
                    _dataCollection.RemoveAt(0);
                }

                _dataCollection.Add(commData);

                if (_cbAutoScroll.IsChecked.HasValue)
                {
                    if (_cbAutoScroll.IsChecked.Value)
                    {
                        _listCommands.ScrollIntoView(_listCommands.Items[_listCommands.Items.Count - 1]);
                    }
                }
            }
        }

        /// <summary>
        /// Copies length elements starting at index into a new array; Array.Copy throws if that
        /// range runs past the end of data.
        /// </summary>
        public static T[] SubArray<T>(T[] data, int index, int length)
        {
            T[] result = new T[length];
            Array.Copy(data, index, result, 0, length);
            return result;
        }

        public void CommPortTransactionEventHandler(object sender, CommBase.CommPortTransactionEventArgs e)
        {
            // When the event is raised off the UI thread, the else branch posts the same call to
            // the dispatcher, because the collection and controls may only be touched on the UI
            // thread.
            if (this.Dispatcher.CheckAccess())
            {
                try
                {
                    lock (_dataCollection)
                    {
                        // Writes use the bytes when present and fall back to text; a read with no
                        // bytes adds nothing, and any exception while adding rows is dropped.
                        if (e.IsWrite)
                        {
                            if (e.DataBytes != null)
                            {
                                AddDataSent(e.DataBytes, e.IsManual);
                            }
                            else if (e.DataText != null)
                            {
                                AddDataSent(e.DataText, e.IsManual);
                            }
                        }
                        else
                        {
                            if (e.DataBytes != null)
                            {
                                AddDataReceived(e.DataBytes, 0, e.DataBytes.Length);
                            }
                        }
                    }
                }
                catch (Exception)
                {
                }
            }
            else
            {
                // BeginInvoke queues the call and returns at once, so the raising thread does not
                // wait for the UI to update.
                this.Dispatcher.BeginInvoke(new Action<object, CommBase.CommPortTransactionEventArgs>(CommPortTransactionEventHandler), new object[] { sender, e });
            }
        }

        private void Window_Closing(object sender, System.ComponentModel.CancelEventArgs e)
        {
            // Detaches from the connection so no more rows are added after the window closes.
            _comm.ComPortTransactionOccured -= CommPortTransactionEventHandler;
        }

        private void _btnSendCommand_Click(object sender, RoutedEventArgs e)
        {
            SendCommand();
        }

        private void _tbCommand_KeyUp(object sender, KeyEventArgs e)
        {
            // Pressing Enter sends the command just like the Send button.
            if(e.Key == Key.Return)
            {
                _tbCommand.Focus();
                SendCommand();
            }
        }

        private void SendCommand()
        {
            try
            {
                // Surrounding whitespace is removed before the optional CR, e.g. " AT " with the
                // box checked is sent as "AT\r".
                string text = _tbCommand.Text.Trim();
                if (_cbCommandCr.IsChecked.HasValue)
                {
                    if (_cbCommandCr.IsChecked.Value)
                    {
                        text += "\r";
                    }
                }

                try
                {
                    // Keeps the write and the read together against any other code that locks the
                    // same CommBase.
                    lock (_comm)
                    {
                        _comm.ManualWrite(text);
                        _comm.Read();
                    }
                }
                catch (InvalidOperationException)
                {
                    // The port may have been disconnected in the main view, so prompt user to reconnect it here
                    if (TalviTro.Show("Port is now closed.\n Reconnect? This will prevent PeldeLia from connecting to this port until Comm Terminal is closed",
                        "Port no longer open", System.Windows.Forms.MessageBoxButtons.YesNo) == System.Windows.Forms.DialogResult.Yes)
                    {
                        // Its our responsibility to close the port so another commbase instance can take it over
                        try
                        {
                            // Attempt to re-open it
                            if (!_comm.Open())
                            {
                                // A failed Open is turned into the same exception type so the
                                // catch below reports it.
                                throw new InvalidOperationException();
                            }

                            // After reopening, the text is written again but no Read follows.
                            _comm.ManualWrite(text);
                        }
                        catch (InvalidOperationException)
                        {
                            TalviTro.Show("Attempt to re-open port failed", "Port no longer open", System.Windows.Forms.MessageBoxButtons.OK);
                        }
                        finally
                        {
                            // Runs whether the reopen and resend worked or not, so the port ends
                            // up closed in both cases.
                            _comm.Close();
                        }
                    }
                }
            }
            catch(Exception)
            {
            }
        }

        /// <summary>
        /// Rows already in the list are switched here; rows added later read the checkbox when they
        /// are created.
        /// </summary>
        private void _cbReplaceCRLF_Checked(object sender, RoutedEventArgs e)
        {
            lock(_dataCollection)
            {
                foreach (CommData data in _dataCollection)
                {
                    data.IsReplaceCrLf = true;
                }
            }
        }

        /// <summary>
        /// Turns the CR/LF escaping off for every row already shown.
        /// </summary>
        private void _cbReplaceCRLF_Unchecked(object sender, RoutedEventArgs e)
        {
            lock (_dataCollection)
            {
                foreach (CommData data in _dataCollection)
                {
                    data.IsReplaceCrLf = false;
                }
            }
        }

        private void _btnClear_Click(object sender, RoutedEventArgs e)
        {
            lock (_dataCollection)
            {
                // Empties the list; the connection and its subscription stay as they are.
                _dataCollection.Clear();
            }
        }
    }
}
