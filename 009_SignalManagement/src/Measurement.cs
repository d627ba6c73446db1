using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.IO;
using System.Linq;
using System.Text;
using System.Threading;
using System.Threading.Tasks;

namespace SignalManagement
{
    /// <summary>
    /// Representation of a measurement session
    /// </summary>
    public class Measurement : ITriggerSink
    {
        private StreamWriter _streamWriter;
        private FileStream _fileStream;
        private readonly Stopwatch _stopwatch = new Stopwatch();
        private string _name;
        /// <summary>
        /// An AutoResetEvent collapses several Trigger calls made before the writer wakes into a
        /// single row.
        /// </summary>
        private AutoResetEvent _trigger = new AutoResetEvent(false);
        private bool _run;
        private List<ISignal> _signals = new List<ISignal>();
        private DirectoryInfo _blockDirectory;
        private Dictionary<IBlockSignal, int> _lastIndex = new Dictionary<IBlockSignal, int>();

        /// <summary>
        /// The directory where logging files are being written
        /// </summary>
        public string LoggingDirectory { get; set; }
        /// <summary>
        /// List of metadata
        /// </summary>
        public List<string> Metadata { get; set; } = new List<string>();

        /// <summary>
        /// Constructor
        /// </summary>
        /// <param name="name">The name of the measurement</param>
        public Measurement(string name)
        {
            this._name = name;
        }

        /// <summary>
        /// The name of the measurement
        /// </summary>
        public string Name
        {
            get
            {
                return this._name;
            }
        }

        /// <summary>
        /// Add a signal to the measurement
        /// </summary>
        /// <param name="signal">The signal to add</param>
        public void AddSignal(ISignal signal)
        {
            _signals.Add(signal);
        }

        /// <summary>
        /// Triggers the writing of a row in the table
        /// </summary>
        public void Trigger()
        {
            _trigger.Set();
        }

        public bool IncludeDeviceNames { get; set; }

        /// <summary>
        /// Start the measurement, prepare the data structures and start the task
        /// </summary>
        public void Start()
        {
            Prepare(_name); //Prepare the data structures
            CreateHeader(IncludeDeviceNames);
            _run = true;
            Task.Factory.StartNew(WriterTask); //Start the task
            _stopwatch.Start();
        }
        /// <summary>
        /// Stops the measurement, sets a flag for the task to stop
        /// </summary>
        public void Stop()
        {
            _run = false;
        }
        /// <summary>
        /// Get the elapsed seconds since Start() was called
        /// </summary>
        public double ElapsedSeconds => _stopwatch.Elapsed.TotalSeconds;

        /// <summary>
        /// The service loop that saves the signal values to disk
        /// When the _run flag is cleared the loop will stop and close the stream
        /// </summary>
        private void WriterTask()
        {

            while (_run)
            {
                // The 100 ms timeout lets the loop recheck _run, so Stop takes effect within about
                // 100 ms even when no trigger arrives.
                if (_trigger.WaitOne(100)) //Wait for a trigger (or 100 ms, don't care)
                {
                    if (_streamWriter != null)
                    {
                        var sb = new StringBuilder();
                        // One timestamp per row is shared with the block files written in the same
                        // pass, so those files can be matched to the row.
                        long currentTickCount = _stopwatch.ElapsedMilliseconds;
                        sb.AppendFormat("{0}\t", currentTickCount);
                        foreach (var signal in _signals)
                        {
                            if (signal is IBlockSignal)
                            {
                                SaveBlockSignal((IBlockSignal)signal, currentTickCount);
                            }
                            else
                            {
                                // Columns follow the order of _signals, which must match the
                                // header written by CreateHeader. Signals added after Start are
                                // not in the header.
                                sb.AppendFormat("{0}\t", signal);
                            }
                        }
                        sb.Append("\n");

                        _streamWriter.Write(sb.ToString()); //Write the values to disk
                    }
                }
            }
            // Only the writer task closes the stream, after the loop ends, so a last row may still
            // be written after Stop returns.
            _streamWriter?.Close();
        }

        

        private void SaveBlockSignal(IBlockSignal signal, long timestamp)
        {
            //Block signals are saved in an extra directory
            if (_lastIndex[signal] < signal.Index) //A new block is available...
            {
                _lastIndex[signal] = signal.Index;
                // The value is turned into a string before the background write, so a later block
                // cannot change what is saved.
                var val = signal.GetValue().ToString();
                Task.Factory.StartNew(() =>
                {
                    // For example, timestamp 1234 ms, FullName "Dev:Wave" and Index 7 give
                    // "0000001234_Dev_Wave_7.csv". The colon is replaced because Windows file
                    // names cannot contain it.
                    File.WriteAllText(string.Format(@"{0}\{1:D10}_{2}_{3}.csv", _blockDirectory.FullName, timestamp, signal.FullName.Replace(":","_"), signal.Index), val);
                });
            }
        }

        /// <summary>
        /// Needs Prepare to have run first, since it writes to _streamWriter. Block signals get no
        /// column.
        /// </summary>
        public void CreateHeader(bool includeDeviceName = false)
        {
            var sb = new StringBuilder();
            if (this.Metadata != null)
            {
                foreach (var metadataline in this.Metadata)
                {
                    // Metadata lines are written as "*", a tab, then the text.
                    sb.AppendFormat("*\t{0}\n", metadataline); //The lines that start with a star are comments
                }
            }
            sb.AppendFormat("{0}\t", "Time(ms)"); //Prepare the header section
            foreach (var signal in _signals)
            {
                if (!(signal is IBlockSignal))
                {
                    if (includeDeviceName)
                    {
                        sb.AppendFormat("{0}\t", signal.FullName); 
                    }
                    else
                    {
                        sb.AppendFormat("{0}\t", signal.Name);

                    }
                    
                }
            }
            sb.Append("\n");

            _streamWriter.Write(sb.ToString()); //Write the header

        }
        
        /// <summary>
        /// Prepares the measurement, creates the file and subdirectory when necessary
        /// </summary>
        /// <param name="name">The name of the measurement</param>
        private void Prepare(string name)
        {
            string filename = CreateFileName(name);
            // CreateNew throws IOException if the file exists, for example when a measurement with
            // the same name starts twice within one second.
            this._fileStream = new FileStream(filename, FileMode.CreateNew, FileAccess.Write, FileShare.Read);
            this._streamWriter = new StreamWriter(_fileStream);
            // AutoFlush pushes every row to the file as it is written. FileShare.Read lets other
            // programs read the file meanwhile.
            this._streamWriter.AutoFlush = true;
            if (_signals.Any(s => s is IBlockSignal))
            {
                // The block directory is the file path without ".txt", so it sits next to the text
                // file.
                _blockDirectory = new DirectoryInfo(filename.Replace(".txt",""));
                _blockDirectory.Create();
            }
            foreach (var blocksignal in _signals.OfType<IBlockSignal>())
            {
                // Dictionary.Add throws if the same block signal was added twice, or if Start runs
                // a second time on this instance.
                _lastIndex.Add(blocksignal, 0);
            }
        }

        public string CreateFileName(string name)
        {
            var now = DateTime.Now;
            // The name has second resolution. See the CreateNew note in Prepare.
            var date = string.Format("{0:yyyy-MM-dd}_{1:HH-mm-ss}", now, now);
            return this.LoggingDirectory + "\\" + name + "_" + date + ".txt";
        }
    }
}
