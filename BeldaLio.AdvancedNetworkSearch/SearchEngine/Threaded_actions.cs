namespace BeldaLio.AdvancedNetworkSearch.SearchEngine
{
	using System;
	using BeldaLio.AdvancedNetworkSearch.Config;
	using System.Collections;
	using System.Threading;
	using System.Net;
	using System.Text;
	using System.Net.Sockets;

	/// <summary>
	/// класс контейнер для потоков (thread)
	/// он содержит 2 коллекции (экземпляры класса ArrayList)
	/// list -  содержит ссылки на типы ThreadRoutine, [ThreadRoutine is thread exemplar]
	///				но в контейнер можно класть все типы 
	/// listTypes - содержит список вида потоков, он нужен 
	///				чтоб в приходилось преобразовывать в конкретный класс
	/// int Count - количество
	///				Count - обновляется сразу
	///				проверка на количество "запущенных" типов нужны до того, как запускать поток
	///				а те потоки, что запущены они находятся в коллекции.
	/// </summary>
	/// 
	public class CollecterThreads
	{
		private ArrayList list;
		private ArrayList listTypes;
		/// <summary>
		/// количество потоков
		/// </summary>
		public int Count;

		/// <summary>
		/// конструктор, инициализируем массивы
		/// </summary>
		public CollecterThreads()
		{
			list = new ArrayList();
			listTypes = new ArrayList();
		}

		/// <summary>
		/// подсчитывает количество потоков определённого типа
		/// </summary>
		/// <param name="Type">тип потока</param>
		/// <returns>количество</returns>
		public int CountByType(SearchThreadType Type)
		{
			int c = 0;
			foreach(SearchThreadType tp in listTypes)
				if (tp == Type) c++;
			return c;
		}

		/// <summary>
		/// добавляем поток и количество
		/// </summary>
		/// <param name="thread">экземпляр потока</param>
		/// <param name="Type">тип потока</param>
		public void AddThread(object thread, SearchThreadType Type)
		{
			// Both lists grow together, so an index refers to the same thread in list and
			// listTypes.
			list.Add (thread);
			listTypes.Add(Type);
			Count = list.Count;
		}

		
		/// <summary>
		/// Удаляем поток по его индексу
		/// </summary>
		/// <param name="i">индекс</param>
		public void RemoveThread(int i)
		{
			list.RemoveAt (i);
			listTypes.RemoveAt(i);
			Count = list.Count;
		}

		/// <summary>
		/// Возвращаем тип потока по его индексу
		/// </summary>
		/// <param name="index"></param>
		/// <returns></returns>
		public SearchThreadType GetThreadType(int index)
		{
			// Out-of-range indexes return None or null instead of throwing; negative indexes still
			// throw.
			if (index >= listTypes.Count) return SearchThreadType.None;
			return (SearchThreadType) listTypes[index];
		}

		/// <summary>
		/// Возвращаем поток по его индексу
		/// </summary>
		/// <param name="index"></param>
		/// <returns></returns>
		public ThreadRoutine GetThread(int index)
		{
			if (index >= listTypes.Count) return null;
			return (ThreadRoutine) list[index];
		}

	/// <summary>
	/// удаляем все потоки
	/// </summary>
		public void Clean()
		{
			list = new ArrayList();
			listTypes = new ArrayList();
			Count = 0;
		}
	}
	/// <summary>
	/// thread handle class (класс основных потоков управления)
	/// </summary>
	public class ThreadRoutine
	{
		/// <summary>
		/// System.Threading.Thread class exemplar, which doing job
		/// </summary>
		protected Thread thread;
		/// <summary>
		/// просто параметр состояния
		/// сканируем, чтоб не убить поток в рискованный момент
		/// </summary>
		protected bool IsScanning;
		/// <summary>
		/// просто параметр состояния
		/// сохраняем, чтоб не убить поток в рискованный момент
		/// </summary>
		protected bool IsSaving;
		/// <summary>
		/// приостонавливали поток?
		/// </summary>
		protected bool Paused;
		/// <summary>
		/// parameter which shows should we kill thread or no:
		/// true - when user want's to kill this thread, but now can't 
		/// ( 'cos thread is scanning or saving now)
		/// flase - thread can continue scanning or saving
		/// </summary>
		protected bool Kill;
		/// <summary>
		/// IP хоста который сейчас сканируем
		/// </summary>
		public string ScaningHost;
		/// <summary>
		/// статус потока
		/// </summary>
		public SearchThreadState Status
		{
			get
			{
				// Flags are checked in priority order: a paused thread reports Paused even while
				// it is mid-scan.
				if (Paused) return SearchThreadState.Paused;
				if (IsScanning) return SearchThreadState.Scanning;
				if (IsSaving) return SearchThreadState.Saving;
                return SearchThreadState.Stoped;
			}
		}
		/// <summary>
		/// Приостонавливаем поток
		/// </summary>
		/// 
		public void Pause()
		{
			// Pause toggles between suspended and running. It is ignored once the thread has
			// finished or been marked for kill outside a scan or save.
			if (this.Destroyed || thread == null) return;
			if (!Paused)
			{
				thread.Suspend();
				Paused = true;
			}
			else 
			{
				Paused = false;
				thread.Resume ();
			}
		}
		/// <summary>
		/// Убиваем
		/// </summary>
		/// 
		public void KillHard ()
		{
			try
			{
				// SetStop runs both before and after the abort, so the flags read as stopped even
				// if Abort or Join throws and the catch swallows it. SetStop clears Paused, so it
				// is read first.
				bool paused = Paused;
				SetStop();
				if (thread!=null)
				{
					// A suspended thread has to be resumed before Abort can take effect, so the
					// Join that follows does not hang.
					if (paused) thread.Resume();
					thread.Abort("thread was stoped by hard kill");
					thread.Join();
				}				
				SetStop();
				thread = null;
			}
			catch
			{
			}
		}

		/// <summary>
		/// just setting that we want kill thread
		/// </summary>
		public void SetStop()
		{
			Paused = false;
			Kill = true;
			IsScanning = false;
			IsSaving = false;
		}

		/// <summary>
		/// Готовим к убийству 
		/// </summary>
		/// 
		public void KillAfterScan()
		{
			Kill = true;
		}
		/// <summary>
		/// если потоку установили флаг Kill
		/// тогда когда он пытается сохранять или скнировать 
		/// проверяем установили флаги или нет
		/// если установили завершаем
		/// </summary>
		/// 
		public bool Destroyed
		{
			get
			{
				// A kill request only counts once no scan or save is under way; until then
				// Destroyed stays false.
				if (Kill && !IsScanning && !IsSaving)
					return true;
				return false;
			}
		}

		/// <summary>
		/// конструктор
		/// </summary>
		public ThreadRoutine()
		{
			IsScanning = false;
			IsSaving = false;
			Paused = false;
			Kill = false;
			ScaningHost = " ";
		}

		/// <summary>
		/// virtual метод который запускает поток, и собственно делает всю работу
		/// </summary>
		protected virtual void GoScan()
		{						
		}

		/// <summary>
		/// запускаем поток, конструируем его, цепляем обработчики
		/// </summary>
		public virtual void Start()
		{
			thread = new Thread(new ThreadStart (GoScan));
			thread.Start ();
		}
	}




	/// <summary>
	/// класс отвечает за сканирование netbios информации и её сохранение в базу
	/// очень подходит для сканирования NT/2000 машин, но кроме Windows не работает
	/// class which works with netbios information (scan and save to sql)
	/// </summary>
	public class NetBiosScan : ThreadRoutine 
	{
		private CollecterInfo myColl;
		private ScanNet mySN;
		/// <summary>
		/// Проверять или нет запись в сканер, если true - поиск через запрос к базе 
		/// (если запись уже есть, обновляем поля, если нет добавляем новую запись)
		/// </summary>
		private bool checkIsExist;
        /// <summary>
        /// список IP хостов для сканирования
        /// </summary>
		private ArrayList ListToScan;

		/// <summary>
		/// конструктор, инициализирует список
		/// </summary>
		public NetBiosScan() 
		{
			ListToScan = new ArrayList();
		}

		/// <summary>
		/// Добавить в список сканирования IP или диапозон IP.
		/// Диапозон задаётся в третьем и четвёртом октетах через дефис - "192.168.23-24.2-34"
		/// </summary>
		/// <param name="IPs">Строка диапозонов</param>
		public void Add (string IPs)
		{
			ListToScan.Add (IPs);
		}

		public void Clear()
		{
			ListToScan = new ArrayList();
			myColl = new CollecterInfo();
		}

		public void Start(bool CheckIsExist) 
		{
			checkIsExist=CheckIsExist;
			base.Start ();
		}

        /// <summary>
        /// Сам процесс сканирования и сохранения
        /// </summary>
		protected override void GoScan()
		{
			try
			{
				Logs.WriteLog (LogMode.Info, "(NetBios) Scanning netbios information...");
				int count=0;
				myColl = new CollecterInfo ();
				mySN = new ScanNet ();
				IsScanning = true;
				// Each list entry is a full range string; the database save happens inside
				// ScanNetForInfo after every third-octet segment.
				for (int i=0; i<ListToScan.Count; i++)
				{
					IsScanning = true;
					ScaningHost = (string) ListToScan[i];
					// ScanNetForInfo returns the number of entries saved to the database, not the
					// number of hosts that answered.
					count+=mySN.ScanNetForInfo ((string) ListToScan[i], ref myColl, false,checkIsExist);
					IsSaving = true;
					IsScanning = false;
					
					//дубль
					myColl.Count = 0;
					
					IsSaving = false;
				}
				IsSaving = false;
				Logs.WriteLog (LogMode.Info, "(NetBios) Netbios information..done.");
				Logs.WriteLog (LogMode.Verbose, "(NetBios) Found "+count+" computers.");
				// Kill is set after a normal finish so Destroyed reads true; SetStop below also
				// runs after a failure.
				Kill = true;
			}
			catch (Exception ex)
			{
				Logs.WriteLog (LogMode.Error, "(NetBios) Warning: "+ex.Message);
            }
			SetStop ();
		}
	}

    // класс просто реализация запроса к клиенту о netbios информации 
    public class Scan
    {
        private byte[] BufferSend;
        public string msgstr;
        public string machine;
        public string workgroup;
        public string user;
        private byte[] buffer;

        private struct nmbhdr      // заголовок UDP запроса
        {
            public ushort id;      // request id
            public byte opcode;    // name request - 0
            public byte rcode;     // reserved
            public ushort que_num; // количество запросов - 1
            public ushort rep_num; // ответы =0
            public ushort num_rr;  // ответы 0
            public ushort num_rrsup; // дополнительные записи 0
            // данные
            public byte namelen;       // длина запроса = 32 
        };

        private struct typez
        {
            public ushort type;
            public ushort type2;
        }

        private nmbhdr nmb;
        private typez typz;

        private class nameinfo
        {
            public char[] name;
            public byte type;
            public byte res;
            public byte fill;
            public nameinfo()
            {
                name = new char[15];
            }
        }

        private nameinfo info;

        public bool Result;
        public Scan()
        {
            nmb = new nmbhdr();
            typz = new typez();
            info = new nameinfo();

            // заполним шаблон запроса
            nmb.id = 0x0600;
            nmb.opcode = 0;
            nmb.que_num = 1;

            // cтруктура запроса
            //identification (2 байта) .  ID каждого запроса уникален
            //flags (2 байта) . флаги запроса
            //question (2 байта) . число вопросов в запросе = 1
            //answers (2 байта) . число ответов в ответе = 0
            //authorities (2 байта) . число серверов NBNS = 0
            //additional (2 байта) . число дополнительных записей = 0
            nmb.namelen = 32;

            // Written big-endian at bytes 47..48, so on the wire this is 0x21 followed by 0x00.
            typz.type = 0x2100;
            typz.type2 = 0x0100;
            BufferSend = new byte[100];
            CopyStructsToBuffer();

            Logs.WriteLog(LogMode.Verbose, "(INFO) init done ");
        }
        // запрос
        public void GetInfo(string ip)
        {

            Logs.WriteLog(LogMode.Verbose, "(INFO) get for " + ip);

            #region делаем запрос
            IPAddress destip;
            try                                                   // ip адрес сервера
            {
                destip = IPAddress.Parse(ip);
            }
            catch (Exception exp)
            {
                Logs.WriteLog(LogMode.Verbose, "(INFO) " + exp.Message);
                Result = false;
                msgstr = "invalid IP " + ip;
                return;
            }

            Logs.WriteLog(LogMode.Verbose, "(INFO) send to " + ip);

            EndPoint endpoint = new IPEndPoint(destip, 137);       // 137 r"dst,net"
            Socket clt = new Socket(AddressFamily.InterNetwork, SocketType.Dgram, ProtocolType.Udp);
            try
            {
                // посылаем запрос
                clt.SetSocketOption(SocketOptionLevel.Socket,SocketOptionName.ReceiveTimeout,30);
                // Only the first 50 of the 100 bytes are sent, so byte 50, which holds the low
                // byte of typz.type2, is left out of the datagram.
                clt.SendTo(BufferSend, 50, SocketFlags.None, endpoint);
            }
            catch (Exception exp)
            {
                Logs.WriteLog(LogMode.Verbose, "(INFO) " + exp.Message);
                Result = false;
                msgstr = "can't get";
                clt.Close();
                return;
            }



            // получем ответ
            Logs.WriteLog(LogMode.Verbose, "(INFO) receive from " + ip);

            // The port is only a placeholder; ReceiveFrom overwrites this with the sender's
            // endpoint.
            EndPoint ClientEP = new IPEndPoint(IPAddress.Any, 11000);
            StateObject state = new StateObject();
            try
            {
                DateTime dt = DateTime.Now;
                 clt.ReceiveFrom(state.responseBytes, 0, StateObject.RESPONSE_BUFFER_SIZE, SocketFlags.None, ref ClientEP);
                clt.Close();
                Logs.WriteLog(LogMode.Verbose, "(INFO) receive time: " + (DateTime.Now - dt).ToString());
            }
            catch (Exception exp)
            {
                msgstr = "can't get " + exp.Message;
                Logs.WriteLog(LogMode.Verbose, "(INFO) " + exp.Message);
                clt.Close();
            }


            buffer = state.responseBytes;

            // The receive buffer starts zeroed, so a zero first byte here means no reply came:
            // either the receive timed out or it threw. A reply whose id starts with a zero byte
            // would be treated the same way.
            if (buffer[0] == 0)
            {
                Result = false; msgstr = "can't get";
                return;
            }

            Logs.WriteLog(LogMode.Verbose, "(INFO) parse " + ip);
            #endregion



            #region обрабатываем ответ


            Result = true; msgstr = null; machine = null; workgroup = null; user = null;

            string parse = null;
            // Bytes 6..7 of the reply hold the answer count in network order; the name table is
            // parsed only when it is nonzero.
            if (buffer[6] != 0 || buffer[7] != 0)
            {
                // Name entries are read as 18-byte records from offset 57 up to offset 500, a
                // fixed span that ignores the name count in the reply. Trailing zero entries are
                // also walked through, so the last index read stays under the 1024-byte buffer.
                int i = 57;
                while (i < 500)
                {
                    for (int j = 0; j < 15; j++)
                        info.name[j] = (char)buffer[i + j];
                    info.type = buffer[i + 15];
                    info.res = buffer[i + 15 + 1];
                    info.fill = buffer[i + 15 + 2];
                    // Entries whose type byte is 1 are skipped. Of the rest, the first distinct
                    // name becomes machine, the next differing one workgroup, and the next user.
                    if (info.type == 1) { i += 18; continue; }
                    parse = "";
                    for (int j = 0; j < 15; j++)
                    {
                        msgstr += info.name[j];
                        parse += info.name[j];
                    }
                    if (machine == null) machine = parse;
                    else
                        if (workgroup == null && machine != parse) workgroup = parse;
                        else
                            if (user == null && machine != parse && workgroup != parse) user = parse;
                    msgstr += " " + info.type + " " + info.res + " " + info.fill + "  " + buffer[i] + "\n";

                    i += 18;
                }
            }

            if (workgroup == null) workgroup = "none";
            if (user == null) user = "none";


            for (int ff = workgroup.Length - 1; ff >= 0; ff--)
            {
                // Cuts the workgroup after its last character above the space, stripping the
                // space and control padding of the 15-byte name.
                if (workgroup[ff] > ' ')
                {
                    workgroup = workgroup.Substring(0, ff + 1);
                    break;
                }
            }
            if (workgroup.IndexOf("'") >= 0) workgroup = "none";

            // If the reply had entries but none was kept, machine is still null and this throws;
            // Result has already been set to true.
            machine = machine.Trim();

            if (user != null)
                for (int j = 0; j < user.Length; j++)
                {
                    // Any control character turns the whole user name into "none"; the space
                    // padding is cut below.
                    if (user[j] < ' ')
                    {
                        user = "none";
                        break;
                    }
                }

            if (workgroup == null) workgroup = "none";
            if (user == null) user = "none";
            user = user.Trim();
            Logs.WriteLog(LogMode.Verbose, "(INFO) get info done " + ip + " Res " + Result.ToString() + " host " + machine);

            #endregion
        }


        private void CheckTemp(ref string str)
        {
            for (int i = 0; i < str.Length; i++)
            {
                if ((byte)str[i] < 0x21 && str[i] != 0x20)
                {
                    if (i == 0) str = " " + str.Substring(1);
                    else
                        if (i == str.Length - 1)
                        str = str.Substring(0, str.Length - 1) + " ";
                    else
                        str = str.Substring(0, i) + " " + str.Substring(i + 1, str.Length - i - 1);
                }
            }
        }



        // класс для хранения буфера ответа.
        private class StateObject
        {
            // размер буфера для приема - 1024 байт
            public const int RESPONSE_BUFFER_SIZE = 1024;
        
            // буфер для хранения данных ответа.
            public byte[] responseBytes;

            public StateObject() // конструктор 
            {
                responseBytes = new byte[RESPONSE_BUFFER_SIZE];
                for (int i = 0; i < RESPONSE_BUFFER_SIZE; i++) responseBytes[i] = 0;
            }

        }



        // делаем массив байт из полей класса -  для отправки запроса netbios
        // делаем массив байт 50 длинной
        // 
        // id
        // opcode - запрос - 0 или ответ - 8
        // rcode - зарезервировано - 0
        // que_num - число запросов 1 или больше
        // rep_num - число ответов
        // num_rr - в ответе число ответов
        // num_rrsup - число дополнительных ответов
        // 
        // namelen - длина запроса всегда 32
        // data - дальше идёт name
        // CK....data...data ---namelen = 32
        // type msb -filled with binary zeroes
        // type lsb - 0x21 - node status request - тип запроса
        // type msb - IN - all queryes - 0x01
        // type lsb - 0x01

        // работаем в сетевом порядке - старший байт первый

        //
        // Resource Records: - ответ
        // 
        // NAME - name
        // type - всегда одного формата 0x20
        // class - internet class
        // ttl - время жизни - 4 нуля
        // длина информации - 0x00 0x00 и 0x00;0x01
        // Number of names - равен 0x01 [2 байта]
        // флаги говорят типы имён
        // type nodes

        // identification (2 байта) .  ID каждого запроса уникален
        // flags (2 байта) . флаги запроса
        // question (2 байта) . число вопросов в запросе = 1
        // answers (2 байта) . число ответов в ответе = 0
        // authorities (2 байта) . число серверов NBNS = 0
        // additional (2 байта) . число дополнительных записей = 0
        // длина запроса 32 байта = 0x20
        // дальше название запроса
        // CK AA AA AA AA AA ... BA - название запроса (должна совпадать с name в ответе)
        // name question class - всегда 0100
        // resource name - 
        // resourceтипа
        // name class
        // time to live
        // данных 
        // от и до
        // имя
        // тип имени
        // --время регистрации / msb 
        // +--flag/1--+


        private void CopyStructsToBuffer()
        {
            // упаковываем 16  битные слова
            byte[] _16bit;
            _16bit = ConvertUShortToBytes(nmb.id); BufferSend[0] = _16bit[0]; BufferSend[1] = _16bit[1];
            BufferSend[2] = nmb.opcode;
            BufferSend[3] = nmb.rcode;
            _16bit = ConvertUShortToBytes(nmb.que_num); BufferSend[4] = _16bit[0]; BufferSend[5] = _16bit[1];
            _16bit = ConvertUShortToBytes(nmb.rep_num); BufferSend[6] = _16bit[0]; BufferSend[7] = _16bit[1];
            _16bit = ConvertUShortToBytes(nmb.num_rr); BufferSend[8] = _16bit[0]; BufferSend[9] = _16bit[1];
            _16bit = ConvertUShortToBytes(nmb.num_rrsup); BufferSend[10] = _16bit[0]; BufferSend[11] = _16bit[1];
            BufferSend[12] = nmb.namelen;

            // The query name is the wildcard name in encoded form: 'C','K' followed by 'A' bytes.
            // Bytes 45..46 stay zero from the array allocation.
            BufferSend[13] = 0x43; BufferSend[14] = 0x4b;
            for (int i = 15; i < 45; i++) BufferSend[i] = 0x41;

            _16bit = ConvertUShortToBytes(typz.type); BufferSend[47] = _16bit[0]; BufferSend[48] = _16bit[1];
            _16bit = ConvertUShortToBytes(typz.type2); BufferSend[49] = _16bit[0]; BufferSend[50] = _16bit[1];
        }





        // В нашей структуре ( nmbhdr ) каждый элемент занимают два байта ( short = 16 бит = 2 байта )
        // перевязка для сетевах протоколов
        private byte[] ConvertUShortToBytes(ushort us)
        {
            // (write net order)

            byte[] retBytes = new byte[2];
            retBytes[0] = 0;
            retBytes[1] = 0;

            // Splits the value into big-endian bytes bit by bit: 0x2100 becomes {0x21, 0x00}, and
            // 0x0600 becomes {0x06, 0x00}.
            ushort mybit = 0x0001;
            for (int i = 0; i < 8; i++)
            {
                if ((us & mybit) != 0) retBytes[1] += (byte)mybit;
                mybit <<= 1;
            }
            for (int i = 8; i < 16; i++)
            {
                if ((us & mybit) != 0) retBytes[0] += (byte)(mybit >> 8);
                mybit <<= 1;
            }

            return retBytes;
        }


    }



    /// <summary>
    /// класс задающий команду Ping хоста по IP во время работы программы
    /// </summary>

    public class GarveLor
    {
        /// <summary>
        /// ip сервера
        /// </summary>
        public string IPHost;
        /// <summary>
        /// результат команды Ping (return answer PingHost)
        /// </summary>
        public string ResultPing;
        /// <summary>
        /// true, если хост активный
        /// </summary>
        public bool IsResponse;
		/// <summary>
		/// Время ожидания ответа хоста
		/// </summary>
		public int TimeWait;


		public static bool PingComp (string ip)
		{
			return PingComp (ip, 1000);
		}

		/// <summary>
		/// статическая функция, описывающая работу Ping
		/// </summary>
		/// <param name="ip">IP анализируемого сервера</param>
		/// <returns>true если сервер активный</returns>
		public static bool PingComp (string ip, int timeOut)
		{
			GarveLor ping = new GarveLor(timeOut);
			ping.IPHost = ip;
			ping.PingHost ();
			return ping.IsResponse;
		}

        /// <summary>
        /// конструктор, ничего не должен делать
        /// </summary>
        public GarveLor()
        {
			TimeWait = 1000;
        }

		/// <summary>
		/// конструктор, ничего не должен делать
		/// </summary>
		/// <param name="timeOut">таймаут для приема ответа от хоста</param>
		public GarveLor(int timeOut)
		{
			TimeWait = timeOut;
		}

        /// <summary>
        /// метод запускающий функцию работы Ping
        /// </summary>
        public void PingHost()
        {
            ResultPing = "Error: Can't get response";
            IsResponse = false;
            try { ResultPing = PingHostGo(IPHost);}
            catch(Exception exp) { ResultPing += " Total Error:"+exp.Message;}
        }

        private const int ICMP_ECHO = 0x08;
        /// <summary>
        /// функция работы Ping-а
        /// </summary>
        /// <param name="ip">IP анализированого сервера</param>
        /// <returns>результат работы || Error: ... (if error)</returns>

        private string PingHostGo(String ip)
        {
			IPAddress ipaddress;
            try{ipaddress = IPAddress.Parse(ip);}
            catch (Exception ex){return "Error: wrong IP: "+ex.Message;}
			
            String data = "";
            //Creates and initializes ICMP socket.
            Socket SocketPI = new Socket(AddressFamily.InterNetwork, SocketType.Raw, ProtocolType.Icmp);
			SocketPI.SetSocketOption(SocketOptionLevel.Socket,SocketOptionName.ReceiveTimeout,TimeWait);
            IPEndPoint EndPointHost = new IPEndPoint(ipaddress, 0);
            EndPoint EndPointRec = EndPointHost;
            //Initializes the Icmp packet object and sets the Icmp message
            //parameters
            IcmpPacket PacketIcmp = new IcmpPacket();
            PacketIcmp.Type = ICMP_ECHO;
            PacketIcmp.SubCode = 0;
            PacketIcmp.CheckSum = 0;
            PacketIcmp.Identifier = 45;
            PacketIcmp.SequenceNumber = 0;
            //Buffer size
            int PingData = 32;
            PacketIcmp.Data = new byte[PingData];
            //Intializes the packet data.
            for (int count = 0; count < PingData; count++)
                PacketIcmp.Data[count] = (byte) 0x23;
            int PacketSize = PingData + 8;
            byte[] Packet = new byte[PacketSize];
            //Serializes Packet data before copying the data
            //into Buffer
            int RetCode = 0;
            RetCode = Serialize(PacketIcmp, Packet, PacketSize, PingData);
            if (RetCode == -1)
                data = "Error Creating Packet";
            else
            {
                //Convert the byte array to an Int16 array to be able to calculate
                //the checksum
                double double_length = System.Convert.ToDouble(RetCode);
                double dtemp = System.Math.Ceiling(double_length/2);
                int cksum_buffer_length = System.Convert.ToInt32(dtemp);
                UInt16[] cksum_buffer = new UInt16[cksum_buffer_length];
                int icmp_header_buffer_index=0;
                for (int i=0; i<cksum_buffer_length;i++)
                {
                    // BitConverter reads in machine byte order, and Serialize also wrote in
                    // machine byte order. So the one's-complement sum comes out correct on the
                    // wire. The 40-byte packet gives 20 words.
                    cksum_buffer[i] = System.BitConverter.ToUInt16(Packet,icmp_header_buffer_index);
                    icmp_header_buffer_index+=2;
                }
                UInt16 u_cksum = checksum(cksum_buffer, cksum_buffer_length);
                PacketIcmp.CheckSum = u_cksum;
                //Resets the Packet array
                Packet = new byte[PacketSize];
                RetCode = Serialize(PacketIcmp, Packet, PacketSize, PingData);
                if (RetCode == -1)
                    data = "Error Creating Packet";
                else
                {
                    bool sent = false;
                    try
                    {
                        //Sends the ICMP packet.
                        SocketPI.SendTo(Packet, PacketSize, SocketFlags.None, EndPointHost);
                        sent = true;
                    }
                    catch (Exception e)
                    {
                        data = "Socket Error: cannot send Packet:"+e.Message;
                    }
                    if (sent)
                    {
                        //receives the ICMP packet.
                        Byte[]ReceiveBuffer = new Byte[256];
                        // The buffer is already zeroed on allocation; a first byte of zero after
                        // the receive is read as no reply.
                        ReceiveBuffer[0]=(byte)0; // тупой бред, но это необходимо для определения ошибки приема
                        EndPointRec = new IPEndPoint(IPAddress.Any, 0);
                        bool received = false;
                        try
                        {
                            SocketPI.ReceiveFrom(ReceiveBuffer, 256, SocketFlags.None, ref EndPointRec);
                            received = true;
                        }
                        catch(Exception e) 
                        { data = "Error: While receive "+e.Message;}

                        if (received)
                        {
                            // A raw ICMP socket receives every ICMP packet arriving at the
                            // machine, so replies from other hosts are rejected here. The echo
                            // identifier is not checked.
                            if (ReceiveBuffer[0]==0) data = "Error: Host not Responding";
                            else if (((IPEndPoint)EndPointRec).Address.Address!=ipaddress.Address) data = "Error: response from another host "+ipaddress.ToString()+"  "+ ((IPEndPoint)EndPointRec).Address.ToString();
                            else IsResponse = true;
                        }
                    }
                }
            }
            try{SocketPI.Close();}catch{}
			// Failed pings add a 700 ms pause, which slows the scan of silent ranges.
			if (!IsResponse) System.Threading.Thread.Sleep(700);
            return data;
        }

        //The Serialize function serializes the Icmp packet 
        //and returns 0 if successful and -1 if an error occurs
        
        private static int Serialize(IcmpPacket packet, Byte[] Buffer, int PacketSize, int PingData)
        {
            int Ret_Code = 0;
            int Index = 0;
            Byte[] b_type = new Byte[1];
            b_type[0] = (packet.Type);
            Byte[] b_code = new Byte[1];
            b_code[0] = (packet.SubCode);
            Byte[] b_cksum = BitConverter.GetBytes(packet.CheckSum);
            Byte[] b_id = BitConverter.GetBytes(packet.Identifier);
            Byte[] b_seq = BitConverter.GetBytes(packet.SequenceNumber);
            Array.Copy(b_type,0,Buffer,Index,b_type.Length);
            Index += b_type.Length;
            Array.Copy(b_code,0,Buffer,Index,b_code.Length);
            Index += b_code.Length;
            Array.Copy(b_cksum,0,Buffer,Index,b_cksum.Length);
            Index += b_cksum.Length;
            Array.Copy(b_id,0,Buffer,Index,b_id.Length);
            Index += b_id.Length;
            Array.Copy(b_seq,0,Buffer,Index,b_seq.Length);
            Index += b_seq.Length;
            //Copy the data bytes into the send buffer
            Array.Copy(packet.Data,0,Buffer,Index,PingData);
            Index += PingData;
            // Returns the byte count on success, 40 for 32 data bytes, or -1 if the layout does
            // not fill PacketSize exactly.
            if (Index != PacketSize)
            {
                Ret_Code = -1;
                return Ret_Code;
            }
            return Ret_Code = Index;
        }


        //The checksum function calculates the checksum by performing a bitwise
        //complement operation on the 16 bit sum of all the data in the packet
        //considered as 16 bit words
        
        public static UInt16 checksum(UInt16[] buffer, int size)
        {
            int cksum=0;
            int counter;
            counter=0;
            while (size>0)
            {
                cksum+=System.Convert.ToInt32(buffer[counter]);
                counter+=1;
                size--;
            }

            // Folds the carries back into 16 bits twice. For example, a sum of 0x1FFFE becomes
            // 0xFFFF, and its complement is 0.
            cksum = (cksum >> 16) + (cksum & 0xffff);
            cksum += (cksum >>16);
            return (UInt16)(~cksum);
        }

    }





    /// <summary>
    /// Icmp Echo structure (класс для ping-а)
    /// </summary>
    
    public  class IcmpPacket
    {
        public Byte Type; // Type -> 8 for this demo
        public Byte SubCode; // SubCode -> 0 for this demo
        public UInt16 CheckSum; // Checksum of Header and Data. 0 is used to start with
        public UInt16 Identifier; // Identifier -> Can be anything, we are using 45         
        public UInt16 SequenceNumber; // Sequence Number -> Start woth 0         
        public Byte[] Data; // this is where the actual Icmp Data is stored by 
                            // related functions

        public IcmpPacket() // конструктор
        {
        }
    }
	/// <summary>
	/// класс рпутина сканирования netbios портов для получения информации о хосте
	/// </summary>
	public class ScanNet
	{
		private Scan sc; // класс создания запроса и обработки ответа о netbios информации

		/// <summary>
		/// стандартный конструктор
		/// </summary>
		public ScanNet()
		{			
		}

		/// <summary>
		/// функция сканирует какую-то информацию об узлах
		/// </summary>
		/// <param name="IPs">строка - множество или один IP адрес, для сканирования</param>
		/// <param name="Collecter">коллектор для информации о хостах</param>
		/// <param name="SaveOnlyActive">если true, то сохраняем результат только если получили ответ</param>
		/// <param name="CheckIsExist">Проверять существует ли запись в базе</param>
		/// <returns> количество сканированных</returns>
		public int ScanNetForInfo (string IPs, ref CollecterInfo Collecter, bool SaveOnlyActive, bool CheckIsExist)
		{
			// создаем запрос
			sc = new Scan ();
			// просто записываем конфигурацию 
			// время ожидания доступности хоста
			int ping_time = Configuration.PingTimeOut;
			// узнаем диапозон ip адресов заданных строкой IPs сохраняем в массив ipDiapazon:
			// ipDiapazon[0], ipDiapazon[1] – первый и второй октеты
			// ipDiapazon[2], ipDiapazon[3] – нижняя и верхняя границы третьего октета
			// ipDiapazon[4], ipDiapazon[5] – нижняя и верхняя границы четвертого октета
			HostInfo hst;
			byte[] ipDiapazon = ParseIPs (IPs);
			// IP для сканирования
			string ip;

			int rescount = 0;
			int countScan = 0;
			
			#region основной цикл
			for (int segm = ipDiapazon[2]; segm <= ipDiapazon[3]; segm ++) // цикл по третьим байтам
			{
				for (int host = ipDiapazon[4]; host <= ipDiapazon[5]; host ++) // цикл по четвертым байтам
				{
					try
					{
						// IP для сканирования
						ip = "" + ipDiapazon[0] + "." + ipDiapazon[1] + "." + segm + "." + host ;
						if (Configuration.invalidIPRange(ip)) 
						{
							Logs.WriteLog (LogMode.Warning, "(NetBios) error invalid ip '"+ip+"'");
							continue;
						}
						
						Logs.WriteLog (LogMode.Verbose, "(NetBios) getInfo start " + ip);

						sc.GetInfo (ip);

						
						Logs.WriteLog (LogMode.Verbose, "(NetBios) getInfo done " + ip);

						hst = null;
						if (sc.Result)
						{
							// удаем алиас (если просканировали переназванный сервер)
							IPHostEntry ipentry=null;
							try
							{
								ipentry = Dns.GetHostEntry (ip);
							}
							catch (Exception e1)
							{
								Logs.WriteLog (LogMode.Verbose, "(NetBios) GetHostEntry "+ip+" "+e1.Message);
								ipentry = null;
							}
							hst = new HostInfo (ip, sc.machine);					
						
							if (ipentry!= null)
							{
								// When reverse lookup just echoes the address back, the NetBIOS
								// machine name is used as the DNS name instead.
								if (ipentry.HostName == ip)
									hst.DnsName = sc.machine;
								else
									hst.DnsName = ipentry.HostName;
							}
							else
							{
								hst.DnsName = sc.machine;
							}

							hst.Workgroup = sc.workgroup;
							hst.User = sc.user;
							hst.IsActive = true;
							Collecter.Add (hst);
						
							rescount++;
						}
						else
						{							
							// если NetBios не ответил
							// делаем пинг
							try
							{
								if (GarveLor.PingComp (ip, ping_time))
								{
									// получаем DNS имя
									// если NetBios не ответил
									IPHostEntry ipentry=null;
									try
									{
										ipentry = Dns.GetHostEntry (ip);
									}
									catch (Exception e1)
									{
										Logs.WriteLog (LogMode.Verbose, "(NetBios) GetHostEntry "+ip+" "+e1.Message);
										ipentry = null;
									}
									// Without a reverse entry the address stands for the name.
									string bufferDNSName = ip;
									if (ipentry != null)
										bufferDNSName = ipentry.HostName;
									if (bufferDNSName != null)
									{												
										// записываем в память
										hst = new HostInfo (ip, bufferDNSName);
										hst.DnsName = bufferDNSName;
										hst.IsActive = true;
										Collecter.Add (hst);
										rescount++;
										// Marks the host as answered so the inactive-host record
										// below is not added for it as well.
										sc.Result = true;
									}
								}
							}
							catch (Exception ex)	
							{
								Logs.WriteLog (LogMode.Verbose, "(NetBios) "+ip+" "+ex.Message);
							}

						}
						// В самом конце, если не надо сохр. только активных
						// и при этом ответа не получили, то сохраним factом неактивного хоста
						// Такой принцип удобен при сканировании ip адресов учреждения
						if ( !SaveOnlyActive && !sc.Result )
						{							
							// записываем в память
							hst = new HostInfo (ip);
							hst.IsActive = false;
							Collecter.Add (hst);
							rescount++;
						}
						if (hst != null)
							Logs.WriteLog (LogMode.Verbose, "(NetBios) "+hst.ToString ());
						else
							Logs.WriteLog (LogMode.Verbose, "(NetBios) not found "+ip);
					}
					catch (Exception ex)
					{
						Logs.WriteLog (LogMode.Debug, "(NetBios) "+ex.Message);
					}
				}		
				// после каждого сегмента
				// сохраняем получившийся результат в базу
				if (Collecter.Count > 0 )
				{
					// сохраняем в базу											
					SaveInfoToSQL (Collecter, CheckIsExist); 
						
					// очищаем структуру с информацией
					countScan +=(int)Collecter.Count;
					// Only Count is reset, and the collector is reused for the next third octet;
					// SaveInfoToSQL reads entries 0..Count-1, so each segment saves only the hosts
					// it found.
					Collecter.Count = 0;
				}
			}
            #endregion
            Logs.WriteLog(LogMode.Debug, "(NetBios) found " + rescount + " hosts.");
			return countScan;
		}

		/// <summary>
		/// Разбор диапозонов IP адресов для сканирования
		/// </summary>
		/// <param name="IPs">строка-диапозон</param>
		/// <returns>чиселки</returns>
		private byte[] ParseIPs (string IPs)
		{
			byte[] ret = new byte[6]; // возвращ. значения
			string[] mass = IPs.Split ('.'); // разделяем ip адреса
			for (int i=0; i < mass.Length; i++)
			{
				string st = mass[i];
				if (i>=2 && st.IndexOf ("-")>=0)
				{
					string[] ms = st.Split ('-');
					// первое число
					try
					{
						// For i = 2 this writes slots 2 and 3, and for i = 3 it writes slots 4 and
						// 5. Without a second number after the dash, ms[1] throws and the upper
						// bound stays 0, so that octet's loop never runs unless the lower bound is
						// also 0.
						ret[i*2 - 2] = byte.Parse (ms[0]);
						// второе число
						ret[i*2 - 1] = byte.Parse (ms[1]);
					}
					catch { }
				}
				else
				{
					try
					{
						if (i<2)
							ret[i] = byte.Parse (st );
						else
						{
							ret[i*2 -2 ] = byte.Parse (st );
							ret[i*2 -1 ] = byte.Parse (st );
						}
					}
					catch { }
				}
			}
            
            return ret;
		}



		/// <summary>
		/// сохраняем в базу информацию о хосте
		/// </summary>
		/// <param name="Collecter">информация о нем</param>
		/// <param name="CheckIsExist">Проверять существует ли запись в базе</param>
		public void SaveInfoToSQL (CollecterInfo Collecter, bool CheckIsExist)
		{
			// сердечко (сохраняем получившийся результат в базу)

			Logs.WriteLog (LogMode.Debug, "(NetBios) Save netbios, count = "+Collecter.Count);
            for (int i =0; i < Collecter.Count; i ++)
            {
                // Update runs first and insert runs only when the update reports no row; with
                // CheckIsExist false every host is inserted, so rescanning a range adds duplicate
                // rows.
                if (!CheckIsExist ||!ServiceSQL.UpdateHostInfo(Collecter.Infomation[i]))
                {
                    ServiceSQL.InsertHostInfo(Collecter.Infomation[i]);
                }
            }
		}
	}

   }
