/*
 * Keeps the inspector's saved settings, typed holders for meter parameter values, and a state
 * machine that runs every exchange with a meter and a USB adapter over one connection, one at a
 * time. CInspectorParameters is read from and written to an XML file under the user's application
 * data folder. It supplies the medium, Modbus address and report settings that TaskState uses.
 * ReadParam, RParam and CounterParam keep a read value with a validity flag, and writable
 * parameters also keep a write value; both are converted between the stored type and whatever type
 * a caller asks for. TaskState queues commands and opens a CDataMedia on a worker task when
 * needed. It starts one command only while no Tasks bit is set, and each completion callback goes
 * back to the form thread, clears its bit and calls WorkLoop again. A one-second form timer drives
 * WorkLoop when idle, alternating a meter poll with an adapter version read.
 */
using System;
using System.Collections.Generic;
using System.Threading.Tasks;
using System.Windows.Forms;

using System.Linq;
using CounterExplorer;
using System.IO;
using CounterExplorer.CounterInspector;
using CounterExplorer.MainExplorer;
using CounterExplorer.MainExplorer.ProjectDescription;
namespace CounterExplorer.InspectorParameters
{
    /// <summary>
    /// Public fields are the file contents: XmlSerializer writes every public field and property,
    /// and a file that lacks an element leaves that field at its initializer value.
    /// </summary>
    public class CInspectorParameters
    {

        /// <summary>
        /// Starts as a serial medium on COM1; Load re-initialises whatever medium is deserialised,
        /// giving it options of the matching type.
        /// </summary>
        public CMediaBase Media = new CMediaSerial("COM1");
        public CMediaSerial.CMediaSerialOptions SerialOptions = new CMediaSerial.CMediaSerialOptions();
        public CMediaOverIP.CMediaOverIPOptions OverIPOptions = new CMediaOverIP.CMediaOverIPOptions();

        /// <summary>
        /// Used when CDataMedia is created; ReadReport and SaveParams copy the meter's address back
        /// into it, and LoadParams pushes it to Acs5002.
        /// </summary>
        public byte ModbusAddress = 1;
        public string Postavshiks = "";
        public string Postavshik = "";
        public string Potrebitels = "";
        public string Potrebitel = "";
        public string Locations = "";
        public string Location = "";

        public bool ReportActions = false;
        public int ReportPeriodMode = 1;    // 0 - время выгрузки с начала выбранного периода; 1 - время выгрузки с начала выгрузки
        public int TimeMode = 0;// 0 - поточное; 1 – фиксированное; 2 - системное
        public int ActionsMode = 0; // 0 - поточное; 1 - фиксированное;

        public System.DateTime Date1; // Время начала периода выгрузки отчета
        public System.DateTime Date2; // Время конца периода выгрузки отчета

        /// <summary>
        /// Sent to the adapter when the SendLicActivatiobCode command runs.
        /// </summary>
        public string LicActivationCode;

        public int TimeZone = 0;    // Часовой пояс
        /// <summary>
        /// Held as a count of minutes; LoadParams turns it into a time of day.
        /// </summary>
        public ushort GasDay = 720; // Счетчик Газового Дня
        public int Pressure = 101325; // Ру
        public double Z = 1;	        // Множитель Для Объёма
        public double Pc = 0.8; // Pc
        public double Xa = 0.0; // Xa
        public double Xy = 0.0; // Xy
        public double TemperatureDef = -40.0;   // расчетная температура

        public bool ProtectModbusAddress = false;
        public byte NewModbusAddress = 1;

        public bool IsExtendedData = false;//Признак загрузки полного набора данных
        public bool IsCurrentTime = true;

        /// <summary>
        /// Text produced by Acs5002.SaveParam and handed back to Acs5002.LoadParam; this class
        /// never looks inside it.
        /// </summary>
        public string AllParam = "";

        public string LastPlotSn = "";
        public string VisibleGroups = "Volume";
        public string VisiblePeriods = "day";
        public double XMin = 0;
        public double XMax = 0;
        //  Признак раскрытия узла дерева
        public Serialization.XmlSerializableDictionary<string, bool> tvCurrentStateExpandNodes = new Serialization.XmlSerializableDictionary<string, bool>();


        /// <summary>
        /// Returns a new instance holding only the field initialisers; Load falls back to it when
        /// the file does not exist or when anything throws.
        /// </summary>
        public static CInspectorParameters Default()
        {
            return new CInspectorParameters();
        }
        public static CInspectorParameters Load()
        {
            try
            {
                // The path is %APPDATA%\CounterInspector\inspectorProperties.xml; the folder is
                // created first, and the file name is then appended to the same string.
                string dirPath = Environment.GetFolderPath(Environment.SpecialFolder.ApplicationData) + "\\CounterInspector";
                if (!Directory.Exists(dirPath)) Directory.CreateDirectory(dirPath);
                dirPath += "\\inspectorProperties.xml";
                CInspectorParameters parameters;
                if (File.Exists(dirPath))
                {
                    using StreamReader sr = new StreamReader(dirPath);
                    System.Xml.Serialization.XmlSerializer xs = new System.Xml.Serialization.XmlSerializer(typeof(CInspectorParameters));
                    // A file that cannot be deserialised throws here and ends in the catch, which
                    // returns defaults rather than a partly filled object.
                    parameters = (CInspectorParameters)xs.Deserialize(sr);
                    sr.Close();
                }
                else
                    parameters = Default();

                // After deserialisation the medium's Options may be absent or of the other
                // medium's type. Init is re-run with the stored options only when they match the
                // medium, and with fresh defaults otherwise. A medium of neither type is returned
                // as it is.
                if (parameters.Media is CMediaSerial)
                {
                    if (parameters.Media.Options is CMediaSerial.CMediaSerialOptions)
                        parameters.Media.Init(EMediaType.Serial, parameters.Media.Options);
                    else
                        parameters.Media.Init(EMediaType.Serial, new CMediaSerial.CMediaSerialOptions());
                }
                else if (parameters.Media is CMediaOverIP)
                {
                    if (parameters.Media.Options is CMediaOverIP.CMediaOverIPOptions)
                        parameters.Media.Init(EMediaType.OverIP, parameters.Media.Options);
                    else
                        parameters.Media.Init(EMediaType.OverIP, new CMediaOverIP.CMediaOverIPOptions());
                }

                return parameters;
            }
            catch
            { return Default(); }

        }

        /// <summary>
        /// Overwrites the whole file with every public field. Any failure, such as an unwritable
        /// folder, is swallowed, so callers get no sign that the settings were not kept.
        /// </summary>
        public void Save()
        {
            try
            {
                Directory.CreateDirectory(Environment.GetFolderPath(Environment.SpecialFolder.ApplicationData) + "\\CounterInspector");
                using StreamWriter sw = new StreamWriter(Environment.GetFolderPath(Environment.SpecialFolder.ApplicationData) + "\\CounterInspector\\inspectorProperties.xml");
                System.Xml.Serialization.XmlSerializer xs = new System.Xml.Serialization.XmlSerializer(typeof(CInspectorParameters));
                xs.Serialize(sw, this);
                sw.Flush();
                sw.Close();
            }
            catch (Exception)
            {
                return;
            }

        }
    }
}
namespace CounterExplorer.InspectorParameters {
    /// <summary>
    /// Read side of a parameter: the value itself lives in the subclass, while this class holds the
    /// validity flag that the getters test and the setters raise.
    /// </summary>
    public abstract class ReadParam
    {
        protected bool _ReadValueIsValid = false;
        public bool ReadValueIsValid
        {
            get
            {
                return this._ReadValueIsValid;
            }
            set
            {
                this._ReadValueIsValid = value;
            }
        }
        public bool NotAvailable = false;	//	единожды не удалось прочитать => не читаем больше в этот сеанс
        public bool IsExtendedData = false;
        public abstract T1 GetReadValue<T1>();
        public abstract void SetReadValue<T1>(T1 value);
        /// <summary>
        /// String view of the read value, routed through the generic accessors with T1 = string, so
        /// its rules (default when invalid, conversion) are those of the subclass.
        /// </summary>
        public string ReadValue
        {
            get
            {
                return GetReadValue<string>();
            }
            set
            {
                SetReadValue<string>(value);
            }
        }
    }

    /// <summary>
    /// Read-only parameter stored as T; callers may read or write it as any type T1 that Convert or
    /// a TypeConverter can map.
    /// </summary>
    public sealed class RParam<T> : ReadParam
    {
        T _ReadValue;

        /// <summary>
        /// The read value starts invalid and becomes readable only after a successful SetReadValue.
        /// </summary>
        public RParam(bool notAvailable, bool isExtendedData)
        {
            NotAvailable = notAvailable;
            IsExtendedData = isExtendedData;
        }
        public override T1 GetReadValue<T1>()
        {
            // Both validity and availability are checked, so a parameter marked NotAvailable reads
            // as default(T1) (null, 0 or false) even when a value was stored.
            if (_ReadValueIsValid && !this.NotAvailable)
            {
                // With a string store, the converter of the requested type parses the text; for
                // example, "15" read as int gives 15 through Int32Converter. Only
                // NotSupportedException falls back to Convert.ChangeType; any other converter
                // failure reaches the caller.
                if (typeof(T) == typeof(string))
                {
                    try
                    {
                        System.ComponentModel.TypeConverter converter = System.ComponentModel.TypeDescriptor.GetConverter(typeof(T1));
                        if (converter != null)
                            return (T1)converter.ConvertFromString(_ReadValue.ToString());
                        else
                            return (T1)Convert.ChangeType(_ReadValue, typeof(T1));
                    }
                    catch (NotSupportedException)
                    {
                        return (T1)Convert.ChangeType(_ReadValue, typeof(T1));
                    }
                }
                else
                    return (T1)Convert.ChangeType(_ReadValue, typeof(T1));
            }
            else
                return default(T1);
        }
        /// <summary>
        /// Converts the input to T and only then marks the value valid. If ChangeType throws, for
        /// example on "abc" into an int parameter, the old value and validity stay as they were and
        /// the caller is not told.
        /// </summary>
        public override void SetReadValue<T1>(T1 value)
        {
            try
            {
                _ReadValue = (T)Convert.ChangeType(value, typeof(T));
                _ReadValueIsValid = true;
            }
            catch { }
        }
    }

    public abstract class ReadWritableParam : ReadParam
    {
        public bool WriteEnable = false;
        /// <summary>
        /// Tri-state from a group check box: Indeterminate defers to the parameter's own
        /// WriteEnable, while Checked or Unchecked overrides it.
        /// </summary>
        public System.Windows.Forms.CheckState GroupWriteState = System.Windows.Forms.CheckState.Indeterminate;

        /// <summary>
        /// For example, WriteEnable true with the group Unchecked gives false, and with the group
        /// Indeterminate gives true.
        /// </summary>
        public bool GetWriteEnable()
        {
            if (this.GroupWriteState == System.Windows.Forms.CheckState.Indeterminate)
                return this.WriteEnable;
            else
                return (this.GroupWriteState == System.Windows.Forms.CheckState.Checked);
        }
        public abstract T1 GetWriteValue<T1>();
        public abstract void SetWriteValue<T1>(T1 value);
    }

    /// <summary>
    /// Writable parameter with separate read and write values of type T; the constructor seeds the
    /// write value, and the read value starts invalid.
    /// </summary>
    public sealed class CounterParam<T> : ReadWritableParam
    {
        private T _ReadValue;
        private T _WriteValue;

        /// <summary>
        /// There is no validity check: the write value is always returned, converted like RParam's
        /// read value (a TypeConverter for a string store, ChangeType otherwise).
        /// </summary>
        public override T1 GetWriteValue<T1>()
        {
            if (typeof(T) == typeof(string))
            {
                try
                {
                    System.ComponentModel.TypeConverter converter = System.ComponentModel.TypeDescriptor.GetConverter(typeof(T1));
                    if (converter != null)
                        return (T1)converter.ConvertFromString(_WriteValue.ToString());
                    else
                        return (T1)Convert.ChangeType(_WriteValue, typeof(T1));
                }
                catch (NotSupportedException)
                {
                    return (T1)Convert.ChangeType(_WriteValue, typeof(T1));
                }
            }
            else
                return (T1)Convert.ChangeType(_WriteValue, typeof(T1));
        }
        /// <summary>
        /// A value that cannot be converted to T is dropped silently, and the previous write value
        /// is kept.
        /// </summary>
        public override void SetWriteValue<T1>(T1 value)
        {
            try
            {
                _WriteValue = (T)Convert.ChangeType(value, typeof(T));

            }
            catch
            {
            }
        }

        /// <summary>
        /// This differs from RParam: NotAvailable is not checked here, and for a string store a
        /// null converter or NotSupportedException yields default(T1) instead of a ChangeType
        /// attempt.
        /// </summary>
        public override T1 GetReadValue<T1>()
        {
            if (this.ReadValueIsValid)
            {
                if (typeof(T) == typeof(string))
                {
                    try
                    {
                        System.ComponentModel.TypeConverter converter = System.ComponentModel.TypeDescriptor.GetConverter(typeof(T1));
                        if (converter != null)
                            return (T1)converter.ConvertFromString(_ReadValue.ToString());
                        else
                            return default(T1);
                    }
                    catch (NotSupportedException)
                    {
                        return default(T1);
                    }
                }
                else
                    return (T1)Convert.ChangeType(_ReadValue, typeof(T1));
            }
            else
                return default(T1);

        }
        /// <summary>
        /// Same rule as RParam.SetReadValue: the value becomes valid only after a successful
        /// conversion.
        /// </summary>
        public override void SetReadValue<T1>(T1 value)
        {
            try
            {
                _ReadValue = (T)Convert.ChangeType(value, typeof(T));
                _ReadValueIsValid = true;
            }
            catch
            {
            }
        }
        public CounterParam(T defaultWriteValue, bool notAvailable, bool isExtendedData)
        {
            _WriteValue = defaultWriteValue;
            NotAvailable = notAvailable;
            IsExtendedData = isExtendedData;
        }
    }
    /// <summary>
    /// Машинка состояний. Инкапсулирует в себе отслеживание свойств CDataMedia, отслеживание результатов виртуальных задач,
    /// блокировку панели управления на время выполнения задачи и связанные с этим всплывающие сообщения
    /// </summary>
    internal sealed class TaskState
    {
        public enum Cmd
        {
            Empty,             // Это надо для initialCmd в конструкторе и ничего больше
            ReadSn,            // Прочитать серийный номер и по нему определить какие классы использовать для связи
            ReadVersion,       // Прочитать версию прошивки, только после этого доступны доп. параметры
            ReadAllData,       // Прочитать все данные (все группы параметров)
            MakeReport,        // Прочитать данные
            ReadParams,        // Читает данные необходимые для представления в интерфейсе
            WriteParams,       // Запись всех параметров, которые отмечены для записи
            SetPassword,       // Устанавливает новый пароль
            ReadRequestPassword, //  прочитать код запроса для расчёта значения пароля
            WriteRestorePassword, // записать код восстановления пароля
            ResetBatteryCounter,
            CmdResetBatteryDisconnecting,
            SendLicActivatiobCode
        }

        #region Вспомогательные определения
        public delegate void OnComplateDelegate(Object[] objects);
        /// <summary>
        /// Returns the expected duration in seconds, which StartProcessQueue passes to
        /// OnStartProgress.
        /// </summary>
        public delegate int OnReadReportDelegate(ReportCreator report, bool onlySaveToDb);
        /// <summary>
        /// Receives the continuation to run once a password is given; callers treat a false result
        /// as an abandoned request and clear their busy state themselves.
        /// </summary>
        public delegate bool WritePasswordDelegate(OnComplateDelegate onSetPassword, Object[] objects=null);
        public delegate void GetReportDataDelegate(CReportData rd, ReportConfig reportConfig);
        #endregion
        
        /// <summary>
        /// Pending commands, run front to back by StartProcessQueue. The Insert and Add helpers
        /// keep at most one copy of a command, but SendCommand and the WriteParams sequences can
        /// add duplicates.
        /// </summary>
        private Queue<Cmd> Commands = new Queue<Cmd>();
        /// <summary>
        /// A Windows Forms timer, so ticks run on the form thread; FirstInit sets it to one second,
        /// and each tick calls WorkLoop(true).
        /// </summary>
        private readonly Timer ReadCurrentStateTimer = new Timer();
        /// <summary>
        /// Bits of work in flight; WorkLoop starts nothing while any bit under AnyProcess is set.
        /// For example, ReadCurrentState|WaitCmd is 17, and clearing WaitCmd leaves 1, which still
        /// blocks.
        /// </summary>
        [Flags]
        private enum ModbusTask
        {
            Free = 0,
            ReadCurrentState = 1,
            ReadAdapterVersion = 2,
            WaitCmd = 16,
            AnyProcess = 255
        }
        private ModbusTask Tasks;
        /// <summary>
        /// Set by UpdateAcs5002ByCurrentTab; when true the idle poll reads the current state,
        /// otherwise it queues ReadSn.
        /// </summary>
        private bool IsVisibleCurrentState = false;
        private bool IsVisibePageParam = false;
        private bool IsVisiblePageAditional = false;
        /// <summary>
        /// Target of Sync's BeginInvoke; it is null before FirstInit and after Stop, and then Sync
        /// runs actions on the calling thread.
        /// </summary>
        private Form MainForm { get; set; }
        
        #region DataMedia
        /// <summary>
        /// Connection for the current batch of work. WorkLoop creates it on a worker task, and
        /// DisposeDataMedia releases it, including when WorkLoop finds the queue empty outside a
        /// timer tick.
        /// </summary>
        private CDataMedia DataMedia { get; set; }
        #endregion
        
        public readonly CounterState Acs5002 = new CounterState();
        public readonly UsbAdapter UsbAdapter = new UsbAdapter();
        private enum LastTask
        {
            LastTaskDevice = 0,
            LastTaskAdapter = 1
        }
        /// <summary>
        /// Starts on the adapter so the first idle cycle polls the meter; ProcessNewModbusTasks
        /// flips it each time it runs.
        /// </summary>
        private LastTask _lastTask = LastTask.LastTaskAdapter;
        /// <summary>
        /// Static, so it is shared by every TaskState; ClearStatus empties it.
        /// </summary>
        public static readonly List<string> StatusList = new List<string>();
        /// <summary>
        /// Read from disk when TaskState is constructed; LoadParams and SaveParams move values
        /// between it and Acs5002.
        /// </summary>
        public readonly CInspectorParameters Parameters = CInspectorParameters.Load();
        /// <summary>
        /// One-shot flag set by FirstInit; the next current-state completion queues ReadParams once
        /// and clears it.
        /// </summary>
        private bool NeedUpdateReadParam
        {
            get;
            set;
        }
        /// <summary>
        /// True while the worker task is creating the medium; WorkLoop returns early meanwhile, so
        /// no second open starts.
        /// </summary>
        private bool IsWaitOpen
        {
            get;
            set;
        }
        #region Инкапсулированные в класс обработчики бизнес-логики
        /// <summary>
        /// Only OnClearStatus is null-checked before use; every other handler in this region is
        /// called directly, so an unassigned one throws NullReferenceException when reached.
        /// </summary>
        public Action<bool> OnEnableSendControl
        {
            get;
            set;
        }

        public Action OnCancelQueueCommands
        {
            get;
            set;
        }

        public Action<string> OnSetStatus
        {
            get;
            set;
        }

        public Action OnProgressStart
        {
            get;
            set;
        }

        public Action OnProgressStop
        {
            get;
            set;
        }

        public Action<int> OnStartProgress
        {
            get;
            set;
        }

        public Action OnClearStatus
        {
            get;
            set;
        }

        public WritePasswordDelegate OnWritePassword
        {
            get;
            set;
        }

        public Action<string> OnExceptionReport
        {
            get;
            set;
        }

        public Action<bool> OnReadParams
        {
            get;
            set;
        }

        public Action<bool> OnReadCurrentState
        {
            get;
            set;
        }

        public GetReportDataDelegate OnGetReportData
        {
            get;
            set;
        }

        public Action OnBreakReport
        {
            get;
            set;
        }

        public OnReadReportDelegate OnReadReport
        {
            get;
            set;
        }

        public Action<string> OnShowWarning
        {
            get;
            set;
        }

        public Action<string> OnGetRequestPassword
        {
            get;
            set;
        }

        public Action<string> OnGetModbusAddress
        {
            get;
            set;
        }

        public Action OnChangeAcs5002Sn
        {
            get;
            set;
        }

        public Action<bool> OnUpdateAdapterVersion
        {
            get;
            set;
        }

        public Action<string> OnSetLicError
        {
            get;
            set;
        }
		
        /// <summary>
        /// While true, WorkLoop neither opens a medium nor runs queued work, even on timer ticks.
        /// </summary>
        public bool IsWaitChangeMediaParam
        {
            get;
            set;
        }
        #endregion
        /// <summary>
        /// Must hold the code before Cmd.WriteRestorePassword is queued, because StartProcessQueue
        /// reads it when that command runs.
        /// </summary>
        public string RestorePassword { get; set; }

        #region Перевызовы в UI нить делегатов от элементов SerialPort
        /// <summary>
        /// Runs an action on the form thread. From another thread, BeginInvoke queues it and
        /// returns at once, so the caller continues before it runs; otherwise it runs inline.
        /// Exceptions thrown inline are swallowed, while an action queued with BeginInvoke runs
        /// later, outside this try.
        /// </summary>
        void Sync(Action a)
        {
            try
            {
                if (MainForm != null && MainForm.InvokeRequired)
                    MainForm.BeginInvoke(a);
                else
                    a();
            }
            catch (Exception)
            {
                // Попытка обновить содержимое окна, если оно закрывается, приводит к сбоям
            }
        }
        #endregion

        #region Вывод сообщений
        /// <summary>
        /// Устаналиает сообщение для отображения в строке состояни (следует вызывать из нити UI!)
        /// </summary>
        /// <param name="message">Сообщение, которое в строке состояния отображается после нескольких пробелов и отчищается после окончания действия</param>
        void SetStatus(string message)
        {
            Sync(() => OnSetStatus(message));
        }
        #endregion

        #region Управление отложенными задачами обмена с устройством
        /// <summary>
        /// Отчищает флаг запущенной задачи
        /// </summary>
        /// <param name="task"></param>
        void ClearTask(ModbusTask task)
        {
            Tasks = Tasks & (~task);
        }

        /// <summary>
        /// После выполнения команды выполняется вывод статусного сообщения, отчищается признак запущенной команды и повторяется открытие трансивера
        /// </summary>
        /// <param name="statusMessage">Отображается в строке состояния (признак успешного завершения)</param>
        void OnEndCommand(string statusMessage)
        {
            // Called from completion callbacks that are already inside Sync, so OnSetStatus is
            // called directly. WorkLoop then starts the next queued command, or disposes the
            // medium when the queue is empty.
            OnSetStatus(statusMessage);
            ClearTask(ModbusTask.WaitCmd);
            WorkLoop();
        }

        /// <summary>
        /// Вставляет команды в очередь выполнения, если их не было в очереди
        /// </summary>
        /// <param name="cmd">Перечень команд, которые следует вставить в очередь выполнения</param>
        void InsertFirstComandsIfFirstAdd(Cmd cmd)
        {
            // FirstOrDefault returns Cmd.Empty when nothing matches, so this test means the
            // command is not queued yet; for Cmd.Empty itself it never passes. For example,
            // [ReadParams, WriteParams] plus ReadVersion becomes [ReadVersion, ReadParams,
            // WriteParams]. If ReadVersion is already queued anywhere, nothing moves.
            if (Commands.Where(x => x == cmd).FirstOrDefault() != cmd)
            {
                List<Cmd> l = new List<Cmd>(Commands.ToArray());
                l.Insert(0, cmd);
                Commands = new Queue<Cmd>(l);
            }
        }
        
        void StartReadCurentState()
        {
            // A pending version read goes to the front, so it runs before other queued commands
            // once this poll ends.
            if (Acs5002.NeedUpdateSoftVersion)
                InsertFirstComandsIfFirstAdd(Cmd.ReadVersion);
            // The bit is set before the read starts, so WorkLoop stays idle until
            // OnEndReadCurrentState clears it.
            Tasks |= ModbusTask.ReadCurrentState;
            Acs5002.ReadCurrentState(DataMedia, OnEndReadCurrentState);
        }

        void StartReadAdapterVersion()
        {
            Tasks |= ModbusTask.ReadAdapterVersion;
            // The callback clears the bit directly, not inside Sync, and does not call WorkLoop,
            // so the next timer tick continues the cycle.
            UsbAdapter.ReadAdapterVersion(DataMedia, (isOk) =>
            {
                Sync(() => OnUpdateAdapterVersion(isOk));
                ClearTask(ModbusTask.ReadAdapterVersion);
            });
        }

        /// <summary>
        /// Добавляет команды в очередь выполнения, если её там не было
        /// </summary>
        /// <param name="cmd">Команда очереди выполнения</param>
        void AddComandsIfFirstAdd(Cmd cmd)
        {
            // Appends only if the command is absent; a command already queued keeps its place.
            if (Commands.Where(x => x == cmd).FirstOrDefault() != cmd)
                Commands.Enqueue(cmd);
        }

        void ProcessNewModbusTasks()
        {
            // Each idle cycle swaps between meter and adapter. With the current-state view hidden,
            // ReadSn is only queued here and runs on a later WorkLoop pass.
            if (_lastTask == LastTask.LastTaskAdapter)
            {
                _lastTask = LastTask.LastTaskDevice;
                if (IsVisibleCurrentState)
                    StartReadCurentState();
                else
                    InsertFirstComandsIfFirstAdd(Cmd.ReadSn);
            }
            else
            {
                _lastTask = LastTask.LastTaskAdapter;
                StartReadAdapterVersion();
            }
        }

        void ProcessModbusTasks()
        {
            // With work queued but no medium (the open failed and the medium was disposed), the
            // whole queue is cancelled rather than retried.
            if (Commands.Count != 0)
            {
                if (DataMedia != null)
                    StartProcessQueue();
                else
                    CancelQueueCommands();
            }
            else
            {
                // With the queue empty, progress and controls are restored before the background
                // poll, which runs only on an existing medium.
                OnProgressStop();
                OnEnableSendControl(true);
                
                if (DataMedia != null)
                    ProcessNewModbusTasks();
            }
        }

        void WorkLoop(bool byTimer = false)
        {
            // Any in-flight bit blocks. Each completion path clears its bit and then calls
            // WorkLoop again or leaves that to the next timer tick.
            if ((Tasks & ModbusTask.AnyProcess) != 0)
                return;
            // The non-short-circuit | gives the same result as || here. With no queued commands
            // and outside a timer tick, the connection is closed in the else below.
            if (Commands.Count != 0 | byTimer)
            {
                if (IsWaitChangeMediaParam || IsWaitOpen) return;
                if(DataMedia!=null && DataMedia.Opened) ProcessModbusTasks();
                else
                {
                    // Opening runs on a worker task, and the continuation uses the synchronization
                    // context captured here, so WorkLoop has to be called on the form thread. A
                    // failed open disposes the medium and re-enables controls; ProcessModbusTasks
                    // then cancels any queued commands.
                    IsWaitOpen = true;
                    Task.Factory.StartNew(() => CreateDataMedia()).ContinueWith(res =>
                    {
                        if (DataMedia.Opened)               OnProgressStart();
                        else
                        {
                            DisposeDataMedia();
                            OnEnableSendControl(true);
                            OnUpdateAdapterVersion(false);
                        }
                        IsWaitOpen = false;
                        ProcessModbusTasks();
                    }
                    , TaskScheduler.FromCurrentSynchronizationContext());
                    
                    
                }
            }
            else
                DisposeDataMedia();
        }
        /// <summary>
        /// Извлекает очередную команду из очереди и запускает её выполнение.
        /// </summary>
        void StartProcessQueue()
        {
            // WaitCmd is set before dispatch. Cases clear it either at once on a refusal path or
            // in their completion callback; the report cases rely on GetReportData, BreakReport or
            // ExceptionReport.
            Cmd cmd = Commands.Dequeue();
            Tasks |= ModbusTask.WaitCmd;
            switch (cmd)
            {
                case Cmd.ReadSn:
                    // After the serial number read, the queue is resumed first; OnChangeAcs5002Sn
                    // is raised afterwards when NeedUpdateSoftVersion is set.
                    Acs5002.ReadAcs5002Sn(DataMedia, (isOk) =>
                        {
                            Sync(() =>
                            {
                                ClearTask(ModbusTask.WaitCmd);
                                WorkLoop();
                                if (Acs5002.NeedUpdateSoftVersion)
                                    OnChangeAcs5002Sn();
                            });
                        });
                    break;

                case Cmd.ReadVersion:
                    Acs5002.ReadVersion(DataMedia, (isOk) =>
                            {
                                Sync(() =>
                                {
                                    ClearTask(ModbusTask.WaitCmd);
                                    WorkLoop();
                                });
                            });
                    break;

                
                case Cmd.MakeReport:
                    // ReadReport returns the duration in seconds shown by the progress bar;
                    // MakeReport passes false and ReadAllData passes true for onlySaveToDb.
                    OnStartProgress(ReadReport(false));
                    break;
      
                case Cmd.ReadAllData:
                    OnStartProgress(ReadReport(true));
                    break;

                case Cmd.ReadParams:
                    // ReadParams returns the progress duration; a failed read puts ReadVersion at
                    // the front, so the version is read again before the next command.
                    OnStartProgress(Acs5002.ReadParams(DataMedia, (isOk) =>
                        {
                            Sync(() =>
                                {
                                    OnReadParams(isOk);
                                    ClearTask(ModbusTask.WaitCmd);
                                    if (!isOk)
                                        InsertFirstComandsIfFirstAdd(Cmd.ReadVersion);
                                    WorkLoop();
                                });
                        }));
                    break;

                case Cmd.WriteParams:
                    // When nothing is writable for this meter type, the whole queue is dropped,
                    // including the ReadParams queued after the write. No WorkLoop call follows,
                    // so the timer resumes polling.
                    if (Acs5002.IsCurrentTypeWriteEnable())
                    {
                        OnStartProgress(10);
                        Acs5002.WriteParams(DataMedia, (isOk) =>
                                               Sync(() =>
                                               {
                                                   // After a successful write that included the Modbus
                                                   // address, the new address is passed to the form as
                                                   // text.
                                                   if (isOk)
                                                       if(Acs5002.Params["ModbusAddress"].WriteEnable)
                                                       {
                                                           Byte address = Acs5002.Params["ModbusAddress"].GetWriteValue<Byte>();
                                                           OnGetModbusAddress(address.ToString());
                                                       }
                                                   OnEndCommand(isOk ? "Параметры записаны успешно" : "Не удалось записать параметры");
                                               }));
                    }
                    else
                    {
                        ClearTask(ModbusTask.WaitCmd);
                        this.Commands.Clear();
                        OnShowWarning("Для данного типа счетчика\nнет параметров отмеченных для записи!");
                    }
                    break;

                case Cmd.SetPassword:
                    OnStartProgress(5);
                    // The continuation sets the new password. When OnWritePassword returns false
                    // the command is abandoned: WaitCmd is cleared, controls are re-enabled, and
                    // the timer carries on.
                    if (!OnWritePassword((obj) =>
                            {
                                Acs5002.SetNewPassword(DataMedia, (isOk) => Sync(() => OnEndCommand(isOk ? "Пароль успешно изменен" : "Не удалось изменить пароль")));
                            }))
                    {
                        ClearTask(ModbusTask.WaitCmd);
                        OnEnableSendControl(true);
                    }
                    break;
                case Cmd.ReadRequestPassword:
                    OnStartProgress(2);
                    Acs5002.ReadRequestPassword(DataMedia,
                                                (isOk) =>
                                                Sync(() =>
                                                     {
                                                         string message = isOk ? "Код запроса прочитан" : "Не удалось прочитать код запроса";
                                                         if(isOk) OnGetRequestPassword(Acs5002.RequestPassword);
                                                         OnEndCommand(message);
                                                     }));
                    break;
                case Cmd.WriteRestorePassword:
                    OnStartProgress(2);
                    Acs5002.WriteRestorePassword(DataMedia, RestorePassword,
                                                 (isOk) => Sync(() => OnEndCommand(isOk ? "Пароль сброшен в состояние по умолчанию" : "Не удалось сбросить пароль")));
                    break;
                case Cmd.ResetBatteryCounter:
                    OnStartProgress(2);

                    // Same password step as SetPassword, here guarding the battery counter reset.
                    if (!OnWritePassword((obj) =>{
                            Acs5002.ResetLiBatCounter(DataMedia, isOk => Sync(() => OnEndCommand(isOk ? "Счетчик батареи сброшен в начальное состояние" : "Не удалось сбросить счетчик батареи")));}))
                    {
                        ClearTask(ModbusTask.WaitCmd);
                        OnEnableSendControl(true);
                    }
                    break;
                case Cmd.CmdResetBatteryDisconnecting:
                    OnStartProgress(2);
                    Acs5002.ResetBatteryDisconnecting(DataMedia, isOk => 
                        Sync(() => OnEndCommand(isOk ? "Признак отключения батареи был сброшен" : "Не удалось сбросить признак отключения батареи")));
                    break;
                case Cmd.SendLicActivatiobCode:
                    OnStartProgress(2);
                    // Sends the code stored in Parameters; on success the adapter's licence result
                    // text is shown, and on failure the text is cleared.
                    UsbAdapter.SendLicActivationCode(DataMedia, Parameters.LicActivationCode,
                            (isOk) => Sync(() =>
                                                {
                                                    OnSetLicError(isOk ? UsbAdapter.AdapterParam.LicState.GetLicActivatoionResultAsString() : "");
                                                    OnEndCommand(isOk ? "Лицензия записана" : "Не удалось записать лицензию");
                                                })
                        );
                break;
                default:
                    // Unlisted commands, Empty included, only clear WaitCmd; WorkLoop is not
                    // called, so the next timer tick continues.
                    ClearTask(ModbusTask.WaitCmd);
                    break;
            }
        }
        #endregion

        #region Обработчики событий конца выполнения задачи Inspector
        /// <summary>
        /// Вызывается после того, как завершена команда чтения текущих параметров Acs5002. Вызывает обновление свойств интерфейса формы.
        /// </summary>
        /// <param name="isOk">Выполнена вполном объеме или нет</param>
        void OnEndReadCurrentState(bool isOk)
        {
            // The callback comes on the device thread; the queue is changed only on the UI thread,
            // where every other user of it runs, so the changes below are made inside Sync.
            Sync(() =>
            {
                // A failed poll schedules a version read ahead of everything else.
                if (!isOk)
                    InsertFirstComandsIfFirstAdd(Cmd.ReadVersion);
                // The one-shot flag from FirstInit queues ReadParams after the first poll, whether
                // or not that poll succeeded.
                if (NeedUpdateReadParam)
                {
                    NeedUpdateReadParam = false;
                    AddComandsIfFirstAdd(Cmd.ReadParams);    //Поточно
                }
                if (isOk) ClearStatus();
                OnReadCurrentState(isOk);
                if (Acs5002.NeedUpdateSoftVersion)
                    OnChangeAcs5002Sn();
                // The bit is cleared only after all queue changes, so the WorkLoop call that
                // follows sees them.
                ClearTask(ModbusTask.ReadCurrentState);
                WorkLoop();
            });
        }

        /// <summary>
        /// Читает выгружаемые данные из прибора
        /// </summary>
        /// <returns>Длительность задачи, которую следует отобразить в ProgressBar (в секундах)</returns>
        int ReadReport(bool onlySaveToDb)
        {
            try
            {
                #region проверка адреса устройства
                bool isOverIp = (Parameters.Media.MediaType == EMediaType.OverIP);
                // The meter's address is copied into Parameters before ReportCreator is built,
                // because the creator receives Parameters.
                Parameters.ModbusAddress = Acs5002.ModbusAddress;
                #endregion

                ReportCreator report = new ReportCreator(DataMedia, SetStatus, BreakReport, GetReportData, Parameters, isOverIp);
                return OnReadReport(report, onlySaveToDb);
            }
            catch (Exception ex)
            {
                // On failure the medium is released and WaitCmd cleared, and 0 is returned as the
                // progress duration.
                ExceptionReport(ex.Message);
                return 0;
            }
        }

        /// <summary>
        /// Report data is saved to the database on the calling thread first. The medium is then
        /// released on the form thread before the form receives the data, and WorkLoop reopens a
        /// connection if more commands wait.
        /// </summary>
        void GetReportData(CReportData rd, ReportConfig reportConfig)
        {
            //Запись в базу данных
            Archive.SaveReportDataToDB(rd);
            Sync(() =>
            {
                DisposeDataMedia();
                ClearStatus();
                ClearTask(ModbusTask.WaitCmd);
                OnGetReportData(rd, reportConfig);
                WorkLoop();
            });

        }

        /// <summary>
        /// Прерывает выгрузку отчета и освобождает соединение с устройством
        /// </summary>
        void BreakReport()
        {
            // WaitCmd is cleared at once on the calling thread; disposal and the form notification
            // follow through Sync.
            ClearTask(ModbusTask.WaitCmd);
            Sync(() =>
            {
                DisposeDataMedia();
                OnBreakReport();
                WorkLoop();
            });
        }

        /// <summary>
        /// Runs on the form thread from ReadReport; it does not call WorkLoop, which leaves the
        /// next step to the timer.
        /// </summary>
        void ExceptionReport(string message)
        {
            DisposeDataMedia();
            ClearTask(ModbusTask.WaitCmd);
            OnExceptionReport(message);
        }
        #endregion
        #region Вызов сообщений менеджера подключения
        /// <summary>
        /// Passed to CDataMedia as its message callback; messages may come from any thread, so they
        /// go through Sync.
        /// </summary>
        void ModbusEvent(string message)
        {
            Sync(() => OnSetStatus(message));
        }
        #endregion

        #region Управление trasceivable media
        void CreateDataMedia()
        {
            // Runs on a worker task; whether the connection opened is read from Opened in
            // WorkLoop's continuation.
            DataMedia = new CDataMedia(Parameters.Media, Parameters.ModbusAddress, ModbusEvent);
        }

        public void DisposeDataMedia()
        {
            if (DataMedia != null)
            {
                // The running exchange is cancelled first; the field is cleared before Dispose, so
                // code that tests DataMedia already sees no connection.
                DataMedia.Cancel();
                CDataMedia lDataMedia = DataMedia;
                DataMedia = null;
                lDataMedia.Dispose();
                OnProgressStop();
            }
        }
        #endregion

        #region Доступные пользователю команды
        /// <summary>
        /// Прекращает деятельность Inspector и очищает очередь выполнения команд.
        /// </summary>
        public void Break()
        {
            // With no connection, nothing happens and the queue is left as it is.
            if (DataMedia != null)
            {
                CancelQueueCommands();
                DisposeDataMedia();
            }
        }
        public void Cancel()
        {
            // Cancels only the current exchange; queued commands stay in place.
            if (DataMedia != null)
                DataMedia.Cancel();
        }

        #endregion

        #region Управление состоянием машины
        public void FirstInit(Form mainForm)
        {
            // MainForm is set before the timer starts, because Sync uses it to switch threads.
            this.MainForm = mainForm;
            ReadCurrentStateTimer.Interval = 1000;
            ReadCurrentStateTimer.Tick += (o, a) =>WorkLoop(true);
            ReadCurrentStateTimer.Enabled = true;
            NeedUpdateReadParam = true;
        }

        public void LoadParams()
        {
            //Устанавливаем глобальные параметры
            Acs5002.Params["TemperatureDef"].SetWriteValue<double>(Parameters.TemperatureDef);
            Acs5002.Params["TimeZone"].SetWriteValue<int>(Parameters.TimeZone);
            // GasDay minutes become a time of day on a fixed date; for example, 720 gives 12:00.
            Acs5002.Params["GasDay"].SetWriteValue<System.DateTime>(new System.DateTime(2000, 1, 1).AddMinutes(Parameters.GasDay));
            Acs5002.Params["Pressure"].SetWriteValue<int>(Parameters.Pressure);
            Acs5002.Params["Z"].SetWriteValue<double>(Parameters.Z);

            Acs5002.ModbusAddress = Parameters.ModbusAddress;
            Acs5002.IsExtendedData = Parameters.IsExtendedData;
            // The saved parameter text is applied last, after the global write values and the
            // address.
            Acs5002.LoadParam(Parameters.AllParam);
        }

        public void SaveParams()
        {
            // Mirror of LoadParams: values are taken back from Acs5002, and the file is rewritten.
            Parameters.ModbusAddress = Acs5002.ModbusAddress;
            Parameters.IsExtendedData = Acs5002.IsExtendedData;
            Parameters.AllParam = Acs5002.SaveParam();
            Parameters.Save();
        }

        public void UpdateAcs5002ByCurrentTab(bool isVisibleCurrentState, bool isVisibePageParam, bool isVisiblePageAditional)
        {
            // Showing the current-state tab queues a version read first; showing the parameters
            // tab also queues ReadParams behind it, and each case starts WorkLoop.
            IsVisibleCurrentState = isVisibleCurrentState;
            if (IsVisibleCurrentState)
            {
                InsertFirstComandsIfFirstAdd(Cmd.ReadVersion);
                WorkLoop();
            }
            IsVisibePageParam = isVisibePageParam;
            if (isVisibePageParam)
            {
                InsertFirstComandsIfFirstAdd(Cmd.ReadVersion);
                AddComandsIfFirstAdd(Cmd.ReadParams);
                WorkLoop();
            }
            IsVisiblePageAditional = isVisiblePageAditional;
        }

        public void SendCommand(Cmd cmd)
        {
            // Enqueued even if the same command is already waiting.
            Commands.Enqueue(cmd);
           WorkLoop();
        }

        public void WriteParams(string password)
        {
            ClearStatus();
            if (Acs5002.IsAnyWriteEnable())
            {
                //При изменении только адреса записываем без пароля
                if (Acs5002.IsOnlyAddressModbusNeedWrite() && password == "")
                {
                    InsertFirstComandsIfFirstAdd(Cmd.ReadVersion);
                    AddComandsIfFirstAdd(Cmd.ReadParams);
                    Commands.Enqueue(Cmd.WriteParams);
                    Commands.Enqueue(Cmd.ReadParams);
                    WorkLoop();
                }
                else if (!OnWritePassword((obj) =>
                       {
                           InsertFirstComandsIfFirstAdd(Cmd.ReadVersion);
                           AddComandsIfFirstAdd(Cmd.ReadParams);
                           Commands.Enqueue(Cmd.WriteParams);
                           Commands.Enqueue(Cmd.ReadParams);
                           WorkLoop();
                       }))
                {
                    // A refused password request re-enables the send control without queueing
                    // anything.
                    OnEnableSendControl(true);
                }
            }
            else OnShowWarning("Нет параметров отмеченных для записи!");
        }

        public void ClearStatus()
        {
            StatusList.Clear();
            if (OnClearStatus != null) OnClearStatus();
        }

        public void CancelQueueCommands()
        {
            // Clearing WaitCmd keeps a later WorkLoop from being blocked by the dropped command.
            ClearTask(TaskState.ModbusTask.WaitCmd);
            Commands.Clear();
            OnCancelQueueCommands();
        }

        #endregion

        public void Stop()
        {
            // The timer is stopped first, so no tick calls WorkLoop during teardown; with MainForm
            // null, later Sync calls run inline.
            ReadCurrentStateTimer.Stop();
            MainForm = null;
            Acs5002.Dispose();
            DisposeDataMedia();
            // Не предполагается повторное использование экземпляра
        }
    }
}
