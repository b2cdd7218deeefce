/*
 * Reads song tags from MP3 files, writes them and strips them. ID3v1 reads the 128-byte trailer at
 * the end of the file. When there is none, it fills its text fields from an ID3v2 reader, which
 * walks the frames of the tag at the start of the file. Either class strips a tag by having Tools
 * copy the file without the tag bytes into one shared temp file, delete the original and move the
 * copy into its place. ID3v1 writes its fields back as a new trailer, and whether it overwrites or
 * appends depends on a flag set by Read, so Read must run first. Mp3Tegs holds ID3v1 objects and
 * reorders them in place so that entries of one artist sit together.
 */
using System;
using System.IO;
using System.Collections;
using System.Text;

namespace BeldaLio.AdvancedNetworkSearch.MP3
{
	/// <summary>
	/// The given text is read back through Err, not through the inherited Message, because the
	/// constructor passes nothing to the base class.
	/// </summary>
	public class ID3v1Exception:System.Exception
	{
		private string _message="";

		/// <summary>
		/// Конструктор
		/// </summary>
		public ID3v1Exception(string message)
		{
			_message = message;
		}

		/// <summary>
		/// Возвращает информацию об ошибке
		/// </summary>
		public string Err{get{return _message;}}
	}

	/// <summary>
	/// ID3v1 classs
	/// </summary>
	public class ID3v1
	{
		//Инициализация всех данных класса
		private	bool	_hasID3Tag			= false;	//Имеется ли ID3 Tag в файле
		/// <summary>
		/// Kept apart from _hasID3Tag, which the constructor may set from ID3v2 fields even when
		/// the file has no trailer. Update and Remove go by this flag alone.
		/// </summary>
		private	bool	_hasTrailer			= false;	//ID3v1: the file ends in a 128-byte tag
		private byte	_id3TrackNumber		= 0;
		private int		_fileSize			= 0;		//Размер файла
		private int		_nameID				= 0;		//Индентификатор имени в таблице файлов
		private string	_fullPathName		= "";
		private	string	_id3Title			= "";
		private	string	_id3Artist			= "";
		private	string	_id3Album			= "";
		private	string	_id3Year			= "";
		private	string	_id3Comment			= "";
		/// <summary>
		/// Genre code 12 maps to "Other" in Tools.GetGenre, so an untagged or cleared object
		/// reports that genre.
		/// </summary>
		private byte	_id3Genre			= 12;
		private string  _fileName			= "";

		/// <summary>
		///  Конструктор класса ID3v1
		/// </summary>
		public ID3v1(string fullPathName,bool readFile)
		{  
			// A missing file throws before any field is set. With readFile false, only the path is
			// stored and both flags stay false.
			if (File.Exists(fullPathName))
			{
				_fullPathName=fullPathName;
				if (readFile)
				{
					Read();

					//Если ID3v1 отсутствует, то считываем ID3v2
					if (!_hasID3Tag)
					{
						// Only title, artist, album, year and genre are copied from the ID3v2
						// data. Comment and track number keep their ID3v1 values.
						ID3v2 id3v2 = new ID3v2(fullPathName,true);
						if (id3v2.HasID3Tag)
						{
							_id3Title  = id3v2.Id3Title;
							_id3Artist = id3v2.Id3Artist;							
							_id3Album  = id3v2.Id3Album;
							_id3Year   = id3v2.Id3Year;
							_id3Genre  = id3v2.Id3Genre;
						}
					}

					// The flag is recomputed from the text fields. A trailer whose title, album
					// and artist are all blank counts as no tag, but _hasTrailer keeps what Read
					// found, so Update still overwrites it.
					if (_id3Title=="" && _id3Album=="" && _id3Artist=="")
						_hasID3Tag = false;
					else
						_hasID3Tag = true;

					try
					{
						// Year must parse as an int, or it becomes "0". For example, "" or "19x5"
						// gives "0", while "1995" stays. This check runs only when the file was
						// read.
						int.Parse(_id3Year);
					}
					catch
					{
						_id3Year = "0";
					}
				}
			}
			else
			{
				throw	new FileNotFoundException();
			}
		}

		/// <summary>
		/// Сравнивет два тега
		/// </summary>
		public bool	Equal(ID3v1 teg)
			{if (teg.Id3Artist != this.Id3Artist) return false;
			if (teg.Id3Album  != this.Id3Album ) return false;
			if (teg.Id3Title  != this.Id3Title ) return false;
			return true;}


		public static bool Check(string Name)
		{
			// The name must have at least four characters, or Substring throws. The comparison
			// ignores case, so "SONG.MP3" passes.
			if (Name.Substring(Name.Length-4).ToLower()==".mp3")
				return true;
			else return false;
		}

		//Свойства класса
		#region properties
		public string FullPathName			{get{return _fullPathName;}}
		public bool   HasID3Tag				{get{return _hasID3Tag;}}
		/// <summary>
		/// Returns null when the genre code is past the end of the name table.
		/// </summary>
		public string Id3GenreString		{get{return Tools.GetGenre(_id3Genre);}}
		public string Id3Title				{get	{return _id3Title;}	set {_id3Title=value;}}
		public string Id3Artist				{get	{return _id3Artist;}	set {_id3Artist=value;}}
		public string FileName				{get	{return _fileName;}	set {_fileName=value;}}		
		public int	  FileSize				{get	{return _fileSize;}	set {_fileSize=value;}}		
		public int	  NameID				{get	{return _nameID;}	set {_nameID=value;}}		
		public string Id3Album				{get	{return _id3Album;}	set {_id3Album=value;}}
		public string Id3Year				{get	{return _id3Year;}	set {_id3Year=value;}}
		public string Id3Comment			{get	{return _id3Comment;}		set {_id3Comment=value;}}
		public byte	  Id3TrackNumber		{get	{return _id3TrackNumber;}	set {_id3TrackNumber=value;}}
		public byte	  Id3Genre				{get	{return _id3Genre;}			set {_id3Genre=value;}}
		#endregion

		/// <summary>
		/// Only tag text, track, genre and the file metadata are reset. Path and both flags stay,
		/// so a following Update writes an empty tag in place of, or after, any existing trailer.
		/// </summary>
		public void ClearAllEntries()
		{
			_id3Title			= "";
			_id3Artist			= "";
			_id3Album			= "";
			_id3Year			= "";
			_id3Comment			= "";
			_id3TrackNumber		= 0;
			_id3Genre			= 12;
			_fileName			= "";
			_fileSize			= 0;
			_nameID				= 0;
		}

		/// <summary>
		/// Remove ID3v1 tag from file.
		/// </summary>
		public void Remove()
		{				
			// Nothing is removed unless a trailer was seen by Read or written by Update.
			if (!_hasTrailer)			
				return;

			// The value of ID3Type.ID3v1 is 128, the trailer length, so the copy holds every byte
			// but the last 128.
			byte[] b = Tools.ReadMp3WithoutID3(_fullPathName,ID3Type.ID3v1,(int)ID3Type.ID3v1);
			Tools.WriteTemp(b);
			// The original is deleted before the move because File.Move fails when the destination
			// already exists.
			File.Delete(_fullPathName); 
			File.Move(Tools.TEMPPATH,_fullPathName);
			_hasID3Tag = false;
			_hasTrailer = false;
			return;
		}


		public void Read()
		{			
			FileStream fStream		= new FileStream(_fullPathName, FileMode.Open, FileAccess.Read);			
			byte[] Buffer			= new byte[128];
			// The older tag is the last 128 bytes of the file; a file shorter than that makes Seek
			// throw, after the file is closed.
			try
			{
				fStream.Seek(-128, SeekOrigin.End);
				fStream.Read(Buffer,0, 128);
			}
			finally
			{
				fStream.Close();
			}
			// Layout of the 128 bytes: "TAG" at 0, then title at 3, artist at 33 and album at 63
			// (30 bytes each), year at 93 (4 bytes), comment at 97 (28 bytes), a zero byte at 125,
			// track at 126 and genre at 127.
			String TagBuffer		= System.Text.Encoding.Default.GetString(Buffer);

			if(TagBuffer.Substring(0,3).ToUpper()=="TAG")
			{
				// Trim removes blanks, then TrimEnd with a one-element char array removes the
				// trailing zero bytes that pad a short field.
				_id3Title			= TagBuffer.Substring(3,30).Trim().TrimEnd(new char[1]);
				_id3Artist			= TagBuffer.Substring(33,30).Trim().TrimEnd(new char[1]);
				_id3Album			= TagBuffer.Substring(63,30).Trim().TrimEnd(new char[1]);
				_id3Year			= TagBuffer.Substring(93,4).Trim().TrimEnd(new char[1]);
				_id3Comment			= TagBuffer.Substring(97,28).Trim().TrimEnd(new char[1]);
				// ID3v1.1 support if char TAG[125] = '0x00' Then read TrackNumber
				if(TagBuffer[125] == 0)
				{
					_id3TrackNumber	= Buffer[126];
				}
				else
				{
					_id3TrackNumber	= 0;
				}
				// The raw byte is kept, so any code from 0 to 255 is possible. Codes past the
				// genre table give a null Id3GenreString.
				_id3Genre			= Buffer[127];
				_hasID3Tag=true;
			}
			else
			{
				_hasID3Tag=false;
			}
			// Set before the constructor's recomputation of _hasID3Tag, so this flag always
			// reflects the bytes actually found.
			_hasTrailer = _hasID3Tag;
			return;
		}


		public void Update()
		{
			// Fields are cut to their slot widths before encoding, so no Array.Copy below can
			// spill into the next slot.
			if(_id3Title.Length > 30 )
				_id3Title		= _id3Title.Substring(0,30);
			if(_id3Artist.Length > 30 )
				_id3Artist		= _id3Artist.Substring(0,30);
			if(_id3Album.Length > 30 )
				_id3Album		= _id3Album.Substring(0,30);
			if(_id3Year.Length >  4 )
				_id3Year		= _id3Year.Substring(0,4);
			if(_id3Comment.Length > 28 )
				_id3Comment		= _id3Comment.Substring(0,28);

			byte[] id3TagBytes		= new byte[128];
			for(int i=0; i < id3TagBytes.Length; i++)
				id3TagBytes[i]		= 0;

			// ASCIIEncoding turns every character into one byte and replaces non-ASCII characters
			// with '?', so the character limits above equal byte limits.
			ASCIIEncoding ASCIIEncoding  = new System.Text.ASCIIEncoding();
			byte[] Buffer			= ASCIIEncoding.GetBytes("TAG");
			Array.Copy(Buffer,0,id3TagBytes,0,Buffer.Length);

			Buffer					= ASCIIEncoding.GetBytes(_id3Title.Trim());
			Array.Copy(Buffer,0,id3TagBytes,3,Buffer.Length);

			Buffer					= ASCIIEncoding.GetBytes(_id3Artist.Trim());
			Array.Copy(Buffer,0,id3TagBytes,33,Buffer.Length);

			Buffer					= ASCIIEncoding.GetBytes(_id3Album.Trim());
			Array.Copy(Buffer,0,id3TagBytes,63,Buffer.Length);

			Buffer					= ASCIIEncoding.GetBytes(_id3Year.Trim());
			Array.Copy(Buffer,0,id3TagBytes,93,Buffer.Length);

			Buffer					= ASCIIEncoding.GetBytes(_id3Comment.Trim());
			Array.Copy(Buffer,0,id3TagBytes,97,Buffer.Length);

			// Byte 125 stays zero, so the track number is written in the form that Read recognises
			// and reads back.
			id3TagBytes[126]			= _id3TrackNumber;
			id3TagBytes[127]			= _id3Genre;		

			// Write tag and close
			FileStream  fStream		= new FileStream(_fullPathName, FileMode.Open);
			// An existing trailer is overwritten in place; otherwise the new 128 bytes are
			// appended, so the file grows by 128.
			if (_hasTrailer)
				fStream.Seek(-128, SeekOrigin.End);
			else
				fStream.Seek(0, SeekOrigin.End);

			fStream.Write(id3TagBytes,0, 128);
			fStream.Close();
			// After a write, the file ends in a trailer, so a second Update overwrites it rather
			// than appending again.
			_hasID3Tag = true;
			_hasTrailer = true;
		
		}


	}

	/// <summary>
	/// The ID3v1 value equals its tag length and is passed as that length by ID3v1.Remove.
	/// </summary>
	enum ID3Type
	{
		ID3v1= 128,
		ID3v2= 256,
	}

	class Tools
	{
		/// <summary>
		/// One fixed path is shared by every removal. WriteTemp recreates it each time, and Remove
		/// then moves it away.
		/// </summary>
		public static readonly string TEMPPATH = System.IO.Path.GetTempPath()+"TempMp3.tmp";

		public static void WriteTemp(byte[] b)
		{
			FileStream fStream		= new FileStream(TEMPPATH, FileMode.Create);
			fStream.Write(b,0, b.Length);
			fStream.Close();
		}

		public static byte[]  ReadMp3WithoutID3(string fileName,ID3Type id3Type,int tagSize)
		{			
			FileStream ReadStream   = new FileStream(fileName, FileMode.Open);
			// tagSize bytes are cut: from the end for ID3v1 (128), from the start for ID3v2.
			int ReadCount			= tagSize;

			// For example, a 5,000,128-byte file with tagSize 128 and ID3v1 reads 5,000,000 bytes
			// from offset 0. With ID3v2 and tagSize 2,058, it reads from offset 2,058 to the end.
			int NumberOfBytes		= (int)(ReadStream.Length - ReadCount);
			if (NumberOfBytes> Int32.MaxValue )
				throw new Exception("File size too big");
			byte[] buffer			= new byte[NumberOfBytes];
			if (id3Type == ID3Type.ID3v1)
				ReadStream.Seek(0, SeekOrigin.Begin);
			else
				ReadStream.Seek(ReadCount, SeekOrigin.Begin);
			ReadStream.Read(buffer,0, buffer.Length);
			ReadStream.Close();
			return buffer;
		}

		/// <summary>
		/// Callers pass a byte, so the index is never negative. For example, 12 gives "Other" and
		/// 17 gives "Rock", and codes past the table's end give null.
		/// </summary>
		public static string GetGenre(int genre)
		{
			string[] coll = new string[]{"Blues", "Classic Rock", "Country", "Dance", "Disco", "Funk" , "Grunge" , "Hip-Hop", "Jazz", "Metal","New Age", "Oldies", "Other", "Pop", "R&B","Rap", "Reggae", "Rock", "Techno", "Industrial", "Alternative" , "Ska", "Death Metal", "Pranks", "Soundtrack", "Euro-Techno", "Ambient", "Trip-Hop", "Vocal", "Jazz+Funk", "Fusion", "Trance", "Classical", "Instrumental", "Acid", "House", "Game", "Sound Clip", "Gospel", "Noise", "Alt. Rock", "Bass", "Soul", "Punk", "Space", "Meditative", "Instrumental Pop", "Instrumental Rock", "Ethnic", "Gothic", "Darkwave", "Techno-Industrial", "Electronic", "Pop-Folk", "Eurodance", "Dream", "Southern Rock", "Comedy", "Cult", "Gangsta Rap", "Top 40", "Christian Rap", "Pop/Funk", "Jungle", "Native American", "Cabaret" , "New Wave" , "Psychedelic", "Rave" , "Showtunes", "Trailer", "Lo-Fi" , "Tribal", "Acid Punk",	"Acid Jazz", "Polka",	"Retro", "Musical", "Rock & Roll", "Hard Rock", "Folk", "Folk/Rock", "National Folk", "Swing", "Fast-Fusion", "Bebob", "Latin", "Revival", "Celtic", "Bluegrass", "Avantgarde", "Gothic Rock", "Progressive Rock", "Psychedelic Rock", "Symphonic Rock", "SlowRock", "Big Band", "Chorus", "Easy Listening", "Acoustic", "Humour", "Speech", "Chanson",	"Opera", "Chamber Music", "Sonata", "Symphony", "Booty Bass", "Primus", "Porn Groove", "Satire", "Slow Jam",	"Club", "Tango", "Samba", "Folklore", "Ballad", "Power Ballad", "Rhythmic Soul", "Freestyle", "Duet", "Punk Rock", "DrumSolo", "A Cappella", "Euro-House", "Dance Hall", "Goa", "Drum & Bass",	"Club-House", "Hardcore", "Terror", "Indie", "BritPop", "Negerpunk", "Polsk Punk",	"Beat", "Christian Gangsta Rap",	"Heavy Metal",	"Black Metal", "Crossover", "Contemporary Christian", "Christian Rock", "Merengue", "Salsa", "Thrash Metal", "Anime", "JPop", "Synthpop"};
			if (genre>= coll.Length)
				return null;
			else
				return coll[genre];
		}

	}

	/// <summary>
	/// Holds ID3v1 objects in insertion order until Group reorders them in place.
	/// </summary>
	public class Mp3Tegs
	{
		ArrayList tegs;

		public Mp3Tegs()
		{
			tegs = new ArrayList();
		}

		public void AddTeg(ID3v1 teg)
		{
			tegs.Add(teg);
		}

		/// <summary>
		/// An index outside 0 to Count-1 throws from the ArrayList indexer.
		/// </summary>
		public ID3v1 Get(int i)
		{
			return (ID3v1)tegs[i];
		}

		public int Count
			{get{return tegs.Count;}}

		/// <summary>
		/// Returns 0 for the same artist and 1 otherwise. Group only tests for 0.
		/// </summary>
		private int Compare1(ID3v1 x, ID3v1 y)
		{
			if (x.Id3Artist==y.Id3Artist)
				return 0;
			else
				return 1;
		}

		/// <summary>
		/// Returns 0 only when both artist and album match. A different artist gives -1, and the
		/// same artist with a different album gives 1.
		/// </summary>
		private int Compare2(ID3v1 x, ID3v1 y)
		{
			if (x.Id3Artist!=y.Id3Artist)
				return -1;
			else
				if (x.Id3Album==y.Id3Album)
				return 0;
				else return 1;
		}

		/// <summary>
		/// For each position i, entries that share the artist of tegs[i] are swapped forward into
		/// one run from i to k-1. For example, artists X,Y,X,Z,X become X,X,X,Z,Y with k=3. Entries
		/// within that run whose album matches are then moved toward its front, and i jumps to k to
		/// start the next artist.
		/// </summary>
		public void Group()
		{
			ArrayList coll = new ArrayList(tegs.Count);

			for (int i=0;i<tegs.Count;i++)
			{
				ID3v1 a = (ID3v1)tegs[i];
				int k = i+1;
				for (int j=k;j<tegs.Count;j++)
				{
					ID3v1 b = (ID3v1)tegs[j];
					// The first slot after the run is left alone when it already matches.
					// Otherwise a later match is swapped into slot k, and k grows by one.
					int s = Compare1(a,b);
					if (j==k)
					{
						if (s==0)
						{
							k++;
						}
					}
					else
						if (s==0)
					{
						tegs[j] = tegs[k];
						tegs[k] = b;
						k++;
					}
				}
				// Works only inside the run i..k-1 found above. When the next entry shares the
				// album, i and a move on to it; a later match is swapped into slot i+1.
				for (int j=i+1;j<k;j++)
				{
					ID3v1 b = (ID3v1)tegs[j];
					int s = Compare2(a,b);
					if (j==i+1)
					{
						if (s==0)
						{
							i++; a = (ID3v1)tegs[i];
						}
					}
					else
						if (s==0)
					{
						tegs[j] = tegs[i+1];
						tegs[i+1] = b;
					}
				}
				i = k-1; // чтобы сразу перешел на другого исполнителя
			}
		}

	}


	/// <summary>
	/// Reads the tag at the start of an MP3 file. Text frames are mapped onto the fields, and the
	/// tag's full length is recorded so that Remove can cut it.
	/// </summary>
	public class ID3v2
	{
		private bool		_hasID3Tag			= false;	//Имеется ли ID3 Tag в файле
		private	string		_fullPathName		= "";
		private	string		_id3Title			= "";
		private	string		_id3Artist			= "";
		private	string		_id3Album			= "";
		private	string		_id3Year			= "";
		private	string		_id3Comment			= "";
		private byte		_id3TrackNumber		= 0;
		private	string		_id3EncodedBy		= "";
		private	string		_id3URL				= "";
		private	string		_id3Copyright		= "";
		private	string		_id3Composer		= "";
		private	string		_id3OrgArtist		= "";
		private byte		_id3Genre			= 12;
		private int			_tagSize			= 0;	//The whole tag with its header, in bytes

		/// <summary>
		/// Конструктор
		/// </summary>
		/// <param name="fullPathName">Полное имя файла</param>
		/// <param name="readFile">Нужно считывать или нет</param>
		public ID3v2(string fullPathName,bool readFile)
		{			
			// A missing file throws. With readFile false, _tagSize stays 0 and _hasID3Tag stays
			// false, so Remove does nothing.
			if (File.Exists(fullPathName))
			{
				_fullPathName=fullPathName;

				if (readFile)	
					Read();	//Считывание данных
			}
			else
			{
				throw	new FileNotFoundException();
			}
		}

		#region properties
		public string FullPathName			{get{return _fullPathName;}}
		public bool   HasID3Tag				{get{return _hasID3Tag;}}
		public string Id3GenreString		{get{return Tools.GetGenre(_id3Genre);}}
		public string Id3Title				{get{return _id3Title;}			set {_id3Title=value;}	}
		public string Id3Artist				{get{return _id3Artist;}		set {_id3Artist=value;}	}
		public string Id3Album				{get{return _id3Album;}			set {_id3Album=value;}	}
		public string Id3Year				{get{return _id3Year;}			set {_id3Year=value;}	}
		public string Id3Comment			{get{return _id3Comment;}		set {_id3Comment=value;}}
		public byte   Id3TrackNumber		{get{return _id3TrackNumber;}	set {_id3TrackNumber=value;}}
		public byte   Id3Genre				{get{return _id3Genre;}			set {_id3Genre=value;}}
		public string Id3Copyright			{get{return _id3Copyright;}		set {_id3Copyright=value;}}
		public string Id3Composer			{get{return _id3Composer;}		set {_id3Composer=value;}}
		public string Id3EncodedBy			{get{return _id3EncodedBy;}		set {_id3EncodedBy=value;}}
		public string Id3OrgArtist			{get{return _id3OrgArtist;}		set {_id3OrgArtist=value;}}
		public string Id3URL				{get{return _id3URL;}			set {_id3URL=value;}}

		#endregion

		public void ClearAllEntries()
		{
		}

		/// <summary>
		/// Depends on Read having set _tagSize. That many bytes, header included, are cut from the
		/// start of the file.
		/// </summary>
		public void Remove()
		{
			if (!_hasID3Tag)
				return;
			byte[] b = Tools.ReadMp3WithoutID3(_fullPathName,ID3Type.ID3v2,_tagSize);
			Tools.WriteTemp(b);
			File.Delete(_fullPathName); 
			File.Move(Tools.TEMPPATH,_fullPathName);
			_hasID3Tag = false;
		}	
	
				    	
		public void Read()
		{			
			FileStream fStream 		= new FileStream(_fullPathName,FileMode.Open, FileAccess.Read, FileShare.Read);
			string framestr			= "";
			int datasize			= 1;
			// 위치표시
			// offset         : 10 (from start Mp3File)
			// tape indicator :  3
			// ver indicator  :  2
			// flag indicator :  1 
			Byte[] id3			= new Byte[4];
			int[] m				= new int[4];

			//Check ID3Tag
			fStream.Read(id3,0,3);
			// The fourth byte of the array is still zero, so the check uses StartsWith rather than
			// equality.
			string version		= System.Text.Encoding.Default.GetString(id3);

			if (!version.StartsWith("ID3"))
			{
				_hasID3Tag=false;
			}
			else
			{	
				//id3 7~10 == tagSize
				fStream.Seek(0x06,SeekOrigin.Begin);
				// The four size bytes are synchsafe, 7 bits each, and the lines below repack them
				// into a 28-bit count. For example, bytes 00 00 02 01 give 2×128+1 = 257, and
				// adding the 10 header bytes makes the tag 267 bytes.
				fStream.Read(id3,0,4);
				#region -을- 읽음
				//- SynchSafe-integer를 일반 전체크기로 변환한다.
				// 		m[4]		m[3]		m[2]		m[1]
				// #1	0xxxxxxx	0xxxxxxx	0xxxxxxx	0xxxxxxx 
				// #2	00000000	0xxxxxx0	0xxx0xxx	0xxxxx0x
				// #3	0000           xxx	x0000xxx	xx0000xx
				#endregion
				m[3]		= ((id3[3]		)	| ((id3[2] & 0x01) << 7) );
				m[2]		= ((id3[2] & 0x7E) >>1)	| ((id3[1] & 0x03) << 6) ;
				m[1]		= ((id3[1] & 0x7C) >>2)	| ((id3[0] & 0x07) << 5) ;
				m[0]		= ((id3[0] & 0x78) >>3)						   ; 

				//tag 전체크기
				ulong tagSize = (ulong)10 + ((ulong)m[3] | ((ulong)m[2] <<8) | ((ulong)m[1] <<16) | ((ulong)m[0] <<24));
				// The largest value, 2^28−1 plus 10, fits in an int, so this conversion cannot
				// overflow.
				int tagEnd = Convert.ToInt32(tagSize);
				_tagSize = tagEnd;

				//Read ID3
				// The read ends at the tag's end, padded or not, or at a zero-size frame (padding).
				for(int i=0;i+10<tagEnd && datasize >0 ;i=i+datasize)
				{
					// Skips the 10-byte tag header on the first pass and the previous frame's
					// header afterwards. For example, a frame at 10 with size 6 has its data at 20
					// to 25, so the next frame starts at 10+6+10 = 26.
					i += 10;
					//+tag			   id+size+flag
					//byteSize	:		 4 + 4 +  2
					id3				= new Byte[4];
					fStream.Seek(i,SeekOrigin.Begin); //offset+tag+id
					fStream.Read(id3,0,4);
					framestr		= System.Text.Encoding.Default.GetString(id3);

					id3				= new Byte[4];
					fStream.Seek(i+4,SeekOrigin.Begin); //offset+tag+id+size
					fStream.Read(id3,0,4);
					// The frame size is read as a plain big-endian 32-bit number, not a synchsafe
					// one. For example, 00 00 00 06 gives 6.
					datasize		=  Convert.ToInt32((id3[0] & 0xFF) << 24 | (id3[1] & 0xFF) << 16 | (id3[2] & 0xFF) << 8  | (id3[3] & 0xFF));

					// Reading stops at the first frame larger than 1000 bytes, so no frame after
					// it is seen.
					if (datasize>1000)
						break;
					id3				= new Byte[datasize];
					fStream.Seek(i+10,SeekOrigin.Begin); //offset+tag+id+size+flag
					fStream.Read(id3,0,datasize);

					// The whole frame body is decoded as UTF-8 into a char array sized by the
					// decoder's own count.
					Decoder decoder = Encoding.UTF8.GetDecoder();
					char[] CharArray = new Char[decoder.GetCharCount(id3,0,datasize)];
					decoder.GetChars(id3, 0, id3.Length, CharArray, 0);

					string str="";
					// The first byte of a frame's data is its text encoding, so the text starts after it.
					for (int j=1;j<CharArray.Length;j++)
					{
						// Text ends at the first zero character, so anything after a terminator in
						// the frame is dropped.
						if (CharArray[j].ToString()=="\0")
							break;

						str += CharArray[j].ToString();
					}

					// Frame IDs not listed are skipped. When an ID appears twice, the later frame
					// overwrites the earlier one.
					switch	(framestr)
					{
						case "TENC" : _id3EncodedBy	 = str.Trim();
							break;
						case "WXXX" : _id3URL		 = str.Trim();
							break;
						case "TCOP" : _id3Copyright	 = str.Trim();
							break;
						case "TOPE" : _id3OrgArtist	 = str.Trim();
							break;
						case "TCOM" : _id3Composer	 = str.Trim();
							break;					
						case "COMM" : _id3Comment	 = str.Trim();
							break;						
						case "TYER" : _id3Year		 = str.Trim();
							break;
						case "TIT2" : _id3Title		 = str.Trim();
							break;
						// The number before '/' of "3/12"; a value that is no number gives 0.
						case "TRCK" : Byte.TryParse(str.Trim().Split('/')[0], out _id3TrackNumber);
							break;
						case "TPE1" : _id3Artist	 = str.Trim();
							break;
						case "TALB" : _id3Album		 = str.Trim();
							break;
						// The code in brackets, e.g. "(17)", "(7)" or "(17)Rock", or a bare "17"; a
						// genre given only by name keeps "Other".
						case "TCON" : byte genre;
							if (Byte.TryParse(str.Trim().TrimStart('(').Split(')')[0], out genre)) _id3Genre = genre;
							break;
					}
				}
				// Set whenever the "ID3" header is present, even if no frame matched a field.
				_hasID3Tag=true;
			}
			fStream.Close();
		}

		public void Update()
		{
		}

	}
}
