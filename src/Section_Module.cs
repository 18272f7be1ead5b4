/*
 * Models a page as an ordered list of sections, each pairing a voice file in a base folder with a
 * sticker number. Page letters sections by position and caps Add at 26. It also sums sizes and
 * lengths, hands out sticker numbers and reads or writes itself as XML, passing each Section
 * element to Section. Section records and plays voice through NAudio, or through A18Player for
 * .a18 files. Record, Playback, Pause and Stop move it between idle, recording, playing and
 * paused, raising PropertyChanged for the icons and progress text. A one-second timer and the
 * NAudio callbacks run off the calling thread and share the playback stream with Stop under
 * c_PlayLock.
 */
using System;
using System.IO;
using System.Collections.Generic;
using System.ComponentModel;
using System.Windows;
using System.Threading;
using System.Xml;

using NAudio.FileFormats.Wav;
using NAudio.FileFormats.Mp3;
using NAudio.Wave;

using lanriNor.Properties;

using System.Linq;

namespace lanriNor
{
    public class Page : INotifyPropertyChanged
    {
        private string m_PageNumber;
        private string c_BasePath;
        private const string c_VoiceIcon = "WinBook\\playback.png";

        /// <summary>
        /// Set only by the NumSection setter; the NumSection getter counts Sections instead.
        /// </summary>
        private int cntSection = 0;
        /// <summary>
        /// Add refuses a new section once the list holds this many.
        /// </summary>
        public const int MAXSECTION = 26;

        public List<Section> Sections = new List<Section>();

        public event PropertyChangedEventHandler PropertyChanged;
        /// <summary>
        /// True for a page with no sections; otherwise each section needs a positive voice length
        /// and a sticker.
        /// </summary>
        public bool IsCompleted
        {
            get
            {
                foreach(Section S in Sections)
                {
                    if (S.IsCompleted == false)
                        return false;
                }

                return true;
            }
        }

        public Page(string basePath)
        {
            c_BasePath = basePath;
        }

        public Section GetLastSection()
        {
            if (Sections.Count==0)
                return null;
            return Sections[Sections.Count - 1];
        }

        /// <summary>
        /// Sums the stored lengths in seconds without reading the files again.
        /// </summary>
        public long GetAllVoiceLength()
        {
            long totalLength = 0;
            foreach (Section section in Sections)
            {
                totalLength += section.GetVoiceLength;
            }
            return totalLength;

        }

        /// <summary>
        /// Parses every non-empty sticker string as an unsigned number, in section order;
        /// GetAllSticker returns the same entries as text.
        /// </summary>
        public uint[] GetAllStickers()
        {
            List<uint> uids = new List<uint>();
            foreach (Section section in Sections)
            {
                if (!String.IsNullOrEmpty(section.StickerNumber))
                    uids.Add(Convert.ToUInt32(section.StickerNumber));
            }

            return uids.ToArray();
        }

        /// <summary>
        /// Fills only sections that have no sticker yet, starting at the section lettered
        /// SectionFrom and going on to the last. A number that StickerNumber.Add refuses as taken is
        /// skipped by adding one and trying again. When GetErrorNum reports a range error (standard
        /// or publisher), the method stops and returns how many were assigned so far. Example: from
        /// 100000 with sections a, b, c where b already has a sticker, a gets 100000 and c gets
        /// 100001 if both are accepted.
        /// </summary>
        public int AutoAssignSticker(uint stickerNum, string SectionFrom="a", bool isPublisher = false)
        {
            int numAssigned = 0;
            int i = SECTION_NAME.SNAME.IndexOf(SectionFrom);
            for (; i < Sections.Count; i++)
            {
                if (String.IsNullOrEmpty(Sections[i].StickerNumber))
                {
                    // A false result with the duplicate error means the number is taken, so the
                    // next number is tried; any other error ends the method.
                    while(StickerNumber.Add(stickerNum, isPublisher) == false)
                    {
                        if(StickerNumber.GetErrorNum()!=(int)Caller.STICKER_ERR_NUM.ERR_DUP_STICKER)
                            return numAssigned;
                        stickerNum+=1;
                    }
                    Sections[i].StickerNumber = stickerNum.ToString();
                    stickerNum+=1;
                    numAssigned+=1;
                }
            }
            return numAssigned;
        }

        /// <summary>
        /// Returns 0 when both pages match. It returns 1 when the section counts differ. Otherwise
        /// it returns the difference count (1 or 2) of the first differing section pair, because
        /// the loop stops there. For example, with three sections each, where only the second
        /// differs in both sticker and file, the result is 2.
        /// </summary>
        public int Compare(Page Otherp)
        {
            int nDiff = 0;
            if (Otherp.Sections.Count != Sections.Count)
            {
                nDiff = 1;
            }
            else
            {
                for (int i = 0; (i < Sections.Count) && (nDiff == 0); i++)
                {
                    nDiff += Otherp.Sections[i].Compare(Sections[i]);
                }
            }

            return nDiff;
        }

        public string[] GetAllSticker()
        {
            List<string> uids = new List<string>();
            foreach (Section section in Sections)
            {
                if (!String.IsNullOrEmpty(section.StickerNumber))
                    uids.Add(section.StickerNumber);
            }

            return uids.ToArray();
        }

        public int GetNumberOfWavFile()
        {
            int ret = 0;
            foreach (Section section in Sections)
            {
                if (section.IsCompleted)
                    ret++;
            }
            return ret;
        }

        public void RemoveAllContent()
        {
            foreach (Section section in Sections)
            {
                section.RemoveVoice();
            }
        }

        public string PageNumber
        {
            get { return m_PageNumber; }
            set { m_PageNumber = value; }
        }

        public string PageStatusImage
        {
            get
            {
                if ( GetAllFileSize() <= 0 )
                {
                    return "";
                }
                return Page.c_VoiceIcon;
            }
        }

        public string NumSection
        {
            get {
                // Uses the singular text for zero or one section and the plural above that, so 3
                // sections give "3 " followed by TXT_STICKERS.
                return String.Format("{0} {1}", Sections.Count, (Sections.Count > 1) ? lanriNor.Properties.Resources.TXT_STICKERS : lanriNor.Properties.Resources.TXT_STICKER); 
            }
            set { 
                cntSection = Convert.ToInt32(value);
                OnPropertyChanged("NumSection");
            }
        }

        public Page Duplicate()
        {
            // MemberwiseClone copies field by field, so the list is replaced to give the copy its
            // own sections. Each section is again copied field by field, and the audio objects it
            // holds are shared with the original.
            Page dObj = (Page)this.MemberwiseClone();
            dObj.Sections = new List<Section>();
            foreach (Section S in this.Sections)
            {
                dObj.Sections.Add(S.Duplicate());
            }
            return dObj;
        }

        public int Add()
        {
            return Add(new Section(c_BasePath));
        }

        public int Add(Section in_section)
        {
            // When the page is full, the section is not added and the count comes back as 26.
            // Otherwise the new section takes the character of SNAME at its own index, so the
            // third section gets the character at index 2 and loses any SectionNumber it had.
            if (Sections.Count() < MAXSECTION)
            {
                Sections.Add(in_section);
                string sectionNumber = SECTION_NAME.SNAME.Substring(Sections.Count-1, 1);
                Sections[Sections.Count-1].SectionNumber = sectionNumber;
            }
            return Sections.Count();
        }

        public int Remove(int index)
        {
            // An empty list removes nothing and returns 0; remaining sections keep their
            // SectionNumber letters.
            if (Sections.Count > 0)
                Sections.RemoveAt(index);

            return Sections.Count();

        }

        public int RemoveLast()
        {
            // On an empty page the index is -1, but Remove checks the count first and returns 0.
            int index = Sections.Count - 1;
            return Remove(index);
        }

        // get audio file size as it will stored in a180 format
        public long GetAllA180FileSize()
        {
            long fsize = 0;
            foreach (Section section in Sections)
            {
                fsize += section.GetA180FileSize();
            }

            return fsize;
        }

        /// <summary>
        /// Counts actual bytes on disk, where GetAllA180FileSize estimates WAV files instead.
        /// </summary>
        public long GetAllFileSize()
        {
            long fsize = 0;
            foreach (Section section in Sections)
            {
                fsize += section.GetFileSize();
            }

            return fsize;
        }

        // get file size of particular section in page
        // return -1 if index exceed the section count
        public long GetFileSize(int index)
        {
            if (index >= Sections.Count)
                return -1;

            return Sections[index].GetFileSize();
        }

        public DateTime GetLatestEditDate()
        {
            // MinValue comes back for a page with no sections.
            DateTime sdate = DateTime.MinValue;
            foreach (Section S in Sections)
            {
                if (S.GetLastEditDate() > sdate)
                    sdate = S.GetLastEditDate();
            }

            return sdate;
        }

        public int toXML(XmlWriter xtw)
        {
            // Writes PageNumber and then one Section element per section, the order ImportPageXML
            // reads back.
            xtw.WriteStartElement("Page");
            xtw.WriteElementString("PageNumber", m_PageNumber);
            
            foreach (Section s in Sections)
            {
                s.toXML (xtw);
            }
            xtw.WriteEndElement();
            return 0;
        }

        public int ImportPageXML(XmlTextReader xtr)
        {
            // Sections is emptied before reading, so a failed import keeps only what was read
            // before the failure.
            Sections.Clear();
            try
            {
                xtr.ReadStartElement("Page");
                m_PageNumber = xtr.ReadElementString("PageNumber");
                // ImportSectionXML returns 1 for a section to keep and -1 for one to skip while
                // reading on. It returns 0 when no further Section element can be read, which ends
                // the loop. For example, three Section elements where the second names a missing
                // file leave two sections.
                while (true)
                {
                    Section AddSection = new Section(c_BasePath);
                    int nRet = AddSection.ImportSectionXML(xtr);
                    if (nRet > 0)
                    {
                        Sections.Add(AddSection);
                    }
                    else if (nRet == 0)
                    {
                        break;
                    }
                }
                xtr.ReadEndElement(); //Page
            }
            catch
            {
                // Any read error, such as a missing Page or PageNumber element, reports 0; success
                // reports 1.
                return 0;
            }
            return 1;
        }

        protected void OnPropertyChanged(string name)
        {
            PropertyChangedEventHandler handler = PropertyChanged;
            if (handler != null)
            {
                handler(this, new PropertyChangedEventArgs(name));
            }
        }
    }

    public class Section : INotifyPropertyChanged, System.ComponentModel.IDataErrorInfo
    {
        // section info
        private string m_SectionNumber;
        /// <summary>
        /// Sticker edits, recording, removal and import update this value, and
        /// Page.GetLatestEditDate takes the newest across its sections.
        /// </summary>
        private DateTime m_lastedit = DateTime.Now;

        // sticker
        private string m_StickerID;
        // voice
        private string m_VoiceFilePath;
        /// <summary>
        /// The voice length in whole seconds.
        /// </summary>
        private int m_VoiceLength;

        // description
        private string m_Desc;

        // init path
        private string c_basepath;

        /// <summary>
        /// Seconds shown while recording, playing or paused. Recording takes it from the writer's
        /// length, WAV playback from the stream position, and A18 playback from counted timer
        /// ticks.
        /// </summary>
        private int c_RunningInSec;
        private bool c_IsPause;
        private bool c_IsRecording;
        private bool c_IsPlaying;
        private Timer t_playtimer;
        /// <summary>
        /// 0 shows the section info, 1 the voice actions and 2 the sticker actions, through the
        /// three Visible properties.
        /// </summary>
        private int c_Editmode;

        // Record
        private WaveIn waveInStream;
        private WaveStream ws = null;
        /// <summary>
        /// Held while TimerProc reads ws and while Stop closes it.
        /// </summary>
        private readonly object c_PlayLock = new object();
        private WaveFileWriter writer;

        // Playback
        private WaveChannel32 channelStream;
        private IWavePlayer waveOutDevice;

        // A18
        A18Player a18Player;
        bool    bA18Playing = false;

        private const string m_NoVoiceIcon = "WinBook\\no_voice.png";
        private const string m_NoVoiceIcon_MouseOver = "WinBook\\no_voice-zoom.png";
        private const string m_VoiceIcon = "WinBook\\playback.png";
        private const string m_VoiceIcon_MouseOver = "WinBook\\playback_zoom.png";
        private const string m_StickerIcon = "WinBook\\sticker.png";
        private const string m_StickerIcon_MouseOver = "WinBook\\sticker_mo.png";

        public Section(string basepath)
        {
            c_basepath = basepath;
        }

        public event PropertyChangedEventHandler PropertyChanged;

        // Set
        public int SetVoiceLength
        {
            set
            {
                // Zero or less makes the length be read from the file through CheckVoiceLength.
                if (value > 0)
                    m_VoiceLength = value;
                else
                    m_VoiceLength = CheckVoiceLength();
            }
        }

        public int CheckVoiceLength()
        {
            int nLength = 0;

            if (String.IsNullOrEmpty(m_VoiceFilePath))
                return nLength;

            string strFile = c_basepath + "\\" + m_VoiceFilePath;

            if (!File.Exists(strFile))
                return nLength;

            // A path containing ".a18" after its first character is measured by A18Player;
            // anything else is opened as WAV.
            if (strFile.IndexOf(".a18") > 0)
            {
                return A18Player.GetFileLength(strFile);
            }

            // A stream of its own, so the playback stream that TimerProc reads is left alone. It
            // is closed also when a conversion throws.
            WaveStream ws = new WaveFileReader(strFile);
            try
            {
                ConvertToPcm16(ref ws);

                // Halves round up: 2.5 s gives 3, and 2.4 s gives 2.
                nLength = (int)Math.Round(ws.TotalTime.TotalSeconds, 0, MidpointRounding.AwayFromZero);
            }
            finally
            {
                ws.Close();
            }

            return nLength;
        }

        /// <summary>
        /// Brings a WAV stream to 16-bit PCM. Each step is stored in ws at once, so a caller that
        /// closes ws after a failed step closes the whole chain built so far.
        /// </summary>
        private static void ConvertToPcm16(ref WaveStream ws)
        {
            // Non-PCM data is decoded to PCM first, with a block-align reduction stream on top.
            // Then any sample size other than 16 bits is converted, keeping rate and channels, so
            // 8-bit 22050 Hz mono becomes 16-bit 22050 Hz mono.
            if (ws.WaveFormat.Encoding != WaveFormatEncoding.Pcm)
            {
                ws = WaveFormatConversionStream.CreatePcmStream(ws);
                ws = new BlockAlignReductionStream(ws);
            }
            if (ws.WaveFormat.BitsPerSample != 16)
            {
                var format = new WaveFormat(ws.WaveFormat.SampleRate,
                                            16, ws.WaveFormat.Channels);
                ws = new WaveFormatConversionStream(format, ws);
            }
        }

        public DateTime SetLastUpdate
        {
            set
            {
                m_lastedit = value;
            }
        }

        public int GetVoiceLength
        {
            get { return m_VoiceLength; }
        }

        public String Error
        {
            // The whole-object IDataErrorInfo error is always null, so only the per-property
            // indexer reports problems.
            get { return null; }
        }

        public string this[string propertyName]
        {
            get
            {
                string rtnstring = null;

                // Only StickerNumber is checked. Null or empty passes, and any other value whose
                // length is not 6, such as "12345", gets the six-digit message; whether the
                // characters are digits is not checked.
                if (propertyName == "StickerNumber")
                {
                    if (!String.IsNullOrEmpty(this.StickerNumber))
                    {
                        if (this.StickerNumber.Length != 6)
                        {
                            rtnstring = Resources.MSG_INPUT_6DIGITS;
                        }
                    }
                }
                return rtnstring;
            }
        }

        /// <summary>
        /// Counts 0 to 2 differences by comparing sticker and file name as strings; length,
        /// description and edit time are ignored.
        /// </summary>
        public int Compare(Section Others)
        {
            int nDiff = 0;
            if (Others.m_StickerID != this.m_StickerID)
            {
                nDiff++;
            }
            if (Others.m_VoiceFilePath != this.m_VoiceFilePath)
            {
                nDiff++;
            }
            return nDiff;
        }

        // set wav file
        // if bRandom is false, then keep original file name
        public void SetWavFile(string audioFile, bool bRandom = false)
        {
            // The extension match is case-sensitive, and any other extension leaves the section
            // unchanged. With bRandom, the file gets a random name, and no temp file is made.
            string strFileExt = System.IO.Path.GetExtension(audioFile);
            // Each branch sets the stored name first, then writes or copies the audio into the
            // base folder under that name.
            if (strFileExt == ".wav")
            {
                m_VoiceFilePath = (bRandom==false)? 
                                    Path.GetFileName(audioFile):
                                    Path.GetFileNameWithoutExtension(Path.GetRandomFileName()) + Path.GetExtension(audioFile);
                // A negative result from the WAV resampler empties the name, leaving the section
                // without voice.
                if (A16Convertor.Resample2Wav(audioFile, c_basepath + "\\" + m_VoiceFilePath) < 0)
                    m_VoiceFilePath = "";//error
            }
            else if (strFileExt == ".mp3")
            {
                // With bRandom, the random name ends in .wav, since the MP3 is resampled to WAV.
                m_VoiceFilePath = (bRandom == false) ?
                                    Path.GetFileName(audioFile) :
                                    Path.GetFileNameWithoutExtension(Path.GetRandomFileName()) + ".wav";
                A16Convertor.ResampleMp3ToWav(audioFile, c_basepath + "\\" + m_VoiceFilePath);
            }
            else if (strFileExt == ".a18")
            {
                m_VoiceFilePath = (bRandom == false) ?
                                    Path.GetFileName(audioFile) :
                                    Path.GetFileNameWithoutExtension(Path.GetRandomFileName()) + Path.GetExtension(audioFile);
                // The .a18 file is copied as it is, with no conversion.
                File.Copy(audioFile, c_basepath + "\\" + m_VoiceFilePath);
            }
        }

        // wav file full path
        public string GetWavFullPath()
        {
            return c_basepath + "\\" + m_VoiceFilePath;
        }

        private bool IsEmpty
        {
            get
            {
                return String.IsNullOrEmpty(m_VoiceFilePath);
            }
        }

        public bool IsCompleted
        {
            get
            {
                // Needs both a length above zero and a sticker; Page.IsCompleted and
                // GetNumberOfWavFile rely on this.
                return ((m_VoiceLength > 0) && !String.IsNullOrEmpty(m_StickerID));
            }
        }

        public string CloseIcon
        {
            get { return "WinBook\\exit.png"; }
        }

        public string CloseIcon_MouseOver
        {
            get { return "WinBook\\exit_mo.png"; }
        }

        public int GetStatus()
        {
            // Returns 0 for idle, 1 for recording, 2 for playing, 3 for paused recording and 4 for
            // paused playback. The paused cases are tested first because c_IsPause is set
            // alongside the recording or playing flag.
            if (c_IsPause && c_IsRecording)
                return 3;
            if (c_IsPause && c_IsPlaying)
                return 4;

            if (c_IsRecording)
                return 1;
            if (c_IsPlaying)
                return 2;

            return 0;
        }

        // Sets Editmode
        public void SetEditMode(int eMode)
        {
            Stop(); // To avoid next problems: switch to Voice and go to Playback with Space key, Record play start. Swich to sticker and back to voice => play stop
            c_Editmode = eMode;

            // All three visibility properties depend on c_Editmode, so each is raised after the
            // change.
            OnPropertyChanged("VoiceActionVisible");
            OnPropertyChanged("StickerActionVisible");
            OnPropertyChanged("SectionInfoVisible");
        }

        //  Status
        public String Status
        {
            get
            {
                // Pause is tested first, so a paused recording or playback shows the pause text.
                if (c_IsPause)
                    return Resources.TXT_PAUSE;
                if (c_IsRecording)
                    return Resources.TXT_RECORDING;
                if (c_IsPlaying)
                    return Resources.TXT_PLAYING;

                return Resources.TXT_READY;
            }
        }

        //  Progress
        public String Progress
        {
            get
            {
                // Splits seconds into hours, minutes and seconds, so 3725 gives 01:02:05.
                if (c_IsRecording || c_IsPlaying || c_IsPause)
                    return String.Format("{0:D2}:{1:D2}:{2:D2}", c_RunningInSec / 3600, (c_RunningInSec % 3600) / 60, c_RunningInSec % 60);
                else
                    return String.Format("{0:D2}:{1:D2}:{2:D2}", m_VoiceLength / 3600, (m_VoiceLength % 3600) / 60, m_VoiceLength % 60);
            }
        }

        public string PlaybackIcon
        {
            get { 
                if (c_IsPlaying && c_IsPause)
                    return "WinBook/play.png";
                else if (c_IsPlaying)
                {
                    // While an A18 file plays the button gets no image, and Pause does not act on
                    // A18 playback either.
                    if (bA18Playing)
                        return null;
                    return "WinBook/pause_nor-01.png";
                }
                else if (c_IsRecording || (c_IsRecording && c_IsPause))
                    return "WinBook/stop_nor-01.png";

                return "WinBook/play.png"; 
            }
        }


        public string PlaybackIcon_MouseOver
        {
            get
            {
                if (c_IsPlaying && c_IsPause)
                    return "WinBook/play_dn.png";
                else if (c_IsPlaying)
                {
                    if (bA18Playing)
                        return null;

                    return "WinBook/pause_press-01.png";
                }
                else if (c_IsRecording || (c_IsRecording && c_IsPause))
                    return "WinBook/stop_press-01.png";

                return "WinBook/play_dn.png";
            }
        }

        public string RecordIcon
        {
            get
            {
                // Shows a pause image while recording, a record image again once paused, and a
                // stop image during playback.
                if (c_IsPause && c_IsRecording)
                    return "WinBook/record_nor-01.png";
                else if (c_IsRecording)
                    return "WinBook/pause_nor-01.png";
                else if (c_IsPlaying)
                    return "WinBook/stop_nor-01.png";

                return "WinBook/record_nor-01.png";
            }
        }

        public string RecordIcon_MouseOver
        {
            get
            {
                if (c_IsPause && c_IsRecording)
                    return "WinBook/record_press-01.png";
                else if (c_IsRecording)
                    return "WinBook/pause_press-01.png";
                else if (c_IsPlaying)
                    return "WinBook/stop_press-01.png";

                return "WinBook/record_press-01.png";
            }
        }

        public String StickerNumber
        {
            get { return m_StickerID; }
            set
            {
                // Any assignment, even of the same value, marks the section as edited and raises
                // the change.
                m_StickerID = value;
                m_lastedit = DateTime.Now;
                OnPropertyChanged("StickerNumber");
            }
        }
        
        // UI Controller
        public Object StickerActionVisible
        {
            get { if (c_Editmode == 2) return System.Windows.Visibility.Visible; return System.Windows.Visibility.Collapsed; }
        }

        public Object VoiceActionVisible
        {
            get { if (c_Editmode == 1) return System.Windows.Visibility.Visible; return System.Windows.Visibility.Collapsed; }
        }

        public Object SectionInfoVisible
        {
            get { if (c_Editmode == 0) return System.Windows.Visibility.Visible; return System.Windows.Visibility.Collapsed; }
        }
        
        public String SectionNumber 
        { 
            get { return m_SectionNumber; } 
            set { m_SectionNumber = value; } 
        }

        public String Desc 
        {
            get { return m_Desc; } 
            set { m_Desc = value; } 
        }

        public string VoiceStatusImage
        {
            get
            {
                if (m_VoiceLength <= 0)
                { 
                    return Section.m_NoVoiceIcon; 
                } 
                return Section.m_VoiceIcon; 
            }
        }

        public string VoiceStatusImage_MouseOver
        {
            get
            {
                if (m_VoiceLength <= 0)
                {
                    return Section.m_NoVoiceIcon_MouseOver;
                }
                return Section.m_VoiceIcon_MouseOver;
            }
        }
        
        public string StickerImage
        {
            get { return Section.m_StickerIcon;}
        }

        public string StickerImage_MouseOver
        {
            get { return Section.m_StickerIcon_MouseOver;}
        }

        public Section Duplicate()
        {
            // Copies every field, so the clone shares the recorder, player, timer and streams of
            // this section.
            return (Section)this.MemberwiseClone();
        }

        public void Playback()
        {
            // The resume branch applies only to paused WAV playback; every other case starts the
            // stored file from the beginning.
            if (c_IsPause && c_IsPlaying && !bA18Playing)
            {
                // A device that finished while paused is torn down rather than resumed.
                if (waveOutDevice.PlaybackState == PlaybackState.Stopped)
                {
                    Stop();
                }
                else if (waveOutDevice.PlaybackState == PlaybackState.Paused)
                {
                    waveOutDevice.Play();
                    // Updates progress at once; a new timer is needed because Pause disposed the
                    // previous one.
                    TimerProc(null);
                    t_playtimer = new Timer(new TimerCallback(TimerProc));
                    t_playtimer.Change(1000, 1000);
                    c_IsPause = false;
                }
            }
            else
            {
                // With no stored name or no file on disk nothing starts, and InvokeEvent only
                // refreshes the bindings.
                if (String.IsNullOrEmpty(m_VoiceFilePath))
                    return;

                string strPathName = c_basepath + "\\" + m_VoiceFilePath;

                if (!File.Exists(strPathName))
                    return;

                // An extension containing "a18" selects A18Player, whose OnClosed event leads to
                // Stop through A18Closed.
                bA18Playing = Path.GetExtension(strPathName).Contains("a18");

                if (bA18Playing)
                {
                    a18Player = new A18Player();
                    a18Player.OnClosed += new A18Player.CallBackFunc(A18Closed);
                    a18Player.Start(strPathName);

                    t_playtimer = new Timer(new TimerCallback(TimerProc));
                    t_playtimer.Change(1000, 1000);
                    // A18 progress is counted by TimerProc, one second per tick from zero.
                    c_RunningInSec = 0;
                }
                else
                {
                    // ws is the stream TimerProc reads the position from, after conversion to
                    // 16-bit PCM.
                    ws = new WaveFileReader(strPathName);
                    ConvertToPcm16(ref ws);

                    channelStream = new WaveChannel32(ws);
                    waveOutDevice = new WaveOut();
                    // Every stop of the device calls Stop through this handler.
                    waveOutDevice.PlaybackStopped += new EventHandler<StoppedEventArgs>(waveOutDevice_PlaybackStopped);
                    waveOutDevice.Init(ws);

                    t_playtimer = new Timer(new TimerCallback(TimerProc));
                    // The first tick comes after one second, then one every second.
                    t_playtimer.Change(1000, 1000);
                    c_RunningInSec = 0;
                    waveOutDevice.Play();
                }

                c_IsPlaying = true;
            }
            InvokeEvent();
        }

        private void A18Closed(object state)
        {
            Stop();
        }

        /// <summary>
        /// Runs on a thread-pool thread from System.Threading.Timer. For WAV the position is read
        /// from the stream; for A18 the ticks are counted. A tick that comes while Stop closes the
        /// stream waits for it and then finds ws null.
        /// </summary>
        private void TimerProc(object state)
        {
            lock (c_PlayLock)
            {
                if (ws != null)
                {
                    // The position is truncated to whole seconds, so 4.9 s shows as 4.
                    c_RunningInSec = (int)ws.CurrentTime.TotalSeconds;
                    OnPropertyChanged("Progress");
                } else if (bA18Playing)
                {
                    c_RunningInSec++;
                    OnPropertyChanged("Progress");
                }
            }
        }

        private void waveOutDevice_PlaybackStopped(object sender, StoppedEventArgs e)
        {
            Stop();
        }

        // start, pause, unpause record
        public bool Record()
        {
            if (c_IsPause && c_IsRecording)
            {
                // A paused recording resumes by clearing the flag; the device kept running, and
                // DataAvailable writes again from here.
                c_IsPause = false;
            }
            else
            {
                waveInStream = new WaveIn();
                try
                {
                    // When reading the mixer line throws, Record returns false before the stored
                    // name is touched.
                    waveInStream.GetMixerLine();
                }
                catch (System.Exception)
                {
                    return false;
                }

                // A random .wav name is chosen when the section has no name yet.
                if (String.IsNullOrEmpty(m_VoiceFilePath))
                    m_VoiceFilePath = Path.GetFileNameWithoutExtension(Path.GetRandomFileName()) + ".wav";

                string voiceFile = c_basepath + "\\" + m_VoiceFilePath;

                // 이미 파일이 있는 경우 새로운 파일로 저장
                if (File.Exists(voiceFile))
                {
                    // An existing file under that name is deleted, and the recording goes to a
                    // fresh random name.
                    File.Delete(voiceFile);
                    m_VoiceFilePath = Path.GetFileNameWithoutExtension(Path.GetRandomFileName()) + ".wav";
                    voiceFile = c_basepath + "\\" + m_VoiceFilePath;
                }

                // 16 kHz, 16-bit mono gives 32000 bytes per second, which DataAvailable uses to
                // turn the file length into seconds.
                waveInStream.WaveFormat = new WaveFormat(16000, 16, 1);

                writer = new WaveFileWriter(voiceFile, waveInStream.WaveFormat);

                waveInStream.DataAvailable += new EventHandler<WaveInEventArgs>(waveInStream_DataAvailable);
                try
                {
                    waveInStream.StartRecording();
                    c_IsRecording = true;
                }
                catch (System.Exception)
                {
                    // If capture cannot start, the new writer and device are closed and nulled,
                    // and the section is not marked as recording.
                    writer.Close();
                    writer = null;
                    waveInStream.Dispose();
                    waveInStream = null;
                    return false;
                }
            }

            InvokeEvent();
            return true;
        }

        private void waveInStream_DataAvailable(object sender, WaveInEventArgs e)
        {
            // Buffers captured while paused are dropped, so paused time is in neither the file nor
            // the length.
            if (c_IsPause && c_IsRecording)
                return;

            writer.Write(e.Buffer, 0, e.BytesRecorded);
            // For example, 960000 bytes at 32000 bytes per second gives 30 seconds.
            c_RunningInSec = (int)(writer.Length / writer.WaveFormat.AverageBytesPerSecond);

            // Past 900 seconds the recording is stopped; the progress event still fires
            // afterwards.
            if (c_RunningInSec > 15 * 60) // max 15 minutes
                Stop();
            OnPropertyChanged("Progress");
        }

        // Pause record, playback
        public void Pause()
        {
            if (c_IsRecording)
            {
                // Pausing a recording only sets the flag; the device keeps capturing while
                // DataAvailable ignores the buffers.
                c_IsPause = true;
            }
            else if (c_IsPlaying && !bA18Playing)
            {
                // A18 playback is not paused here, and WAV playback that has already ended is
                // stopped instead.
                if (waveOutDevice.PlaybackState == PlaybackState.Stopped)
                {
                    Stop();
                }
                else if (waveOutDevice.PlaybackState == PlaybackState.Playing)
                {
                    // The timer is disposed so the shown position holds; Playback creates a new
                    // one on resume.
                    t_playtimer.Dispose();
                    waveOutDevice.Pause();
                    c_IsPause = true;
                }
            }

            InvokeEvent();
        }

        public void Stop()
        {
            if (c_IsRecording)
            {
                waveInStream.StopRecording();
                waveInStream.Dispose();
                waveInStream = null;

                // Closing the writer finishes the WAV file before its length or a conversion uses
                // it.
                writer.Close();
                writer = null;

                c_IsPause = c_IsRecording = false;

                // The length is the value last computed by DataAvailable.
                m_VoiceLength = c_RunningInSec;
                m_lastedit = DateTime.Now;

                if (GlobalVar.IsRecordInA180)
                {
                    string strWavFile = GetWavFullPath();
                    // The A18 name replaces every ".wav" in the full path. After conversion the
                    // WAV is deleted, and the stored name becomes the file Wav2A18 returned, with
                    // its length read again from that file.
                    string strA18File = strWavFile.Replace(".wav", ".a18");

                    string tmpFile = A16Convertor.Wav2A18(strWavFile, strA18File, 16000, false);

                    File.Delete(strWavFile);

                    m_VoiceFilePath = Path.GetFileName(tmpFile);
                    m_VoiceLength = A18Player.GetFileLength(tmpFile);
                }
            }

            else if (c_IsPlaying)
            {
                if (bA18Playing)
                {
                    if (t_playtimer != null)
                        t_playtimer.Dispose();
                    a18Player.Close();
                    c_IsPause = c_IsPlaying = false;
                    a18Player = null;
                }
                else
                {
                    // The device is stopped outside the lock and the streams are closed inside it,
                    // so a TimerProc tick either finishes reading first or then finds ws null.
                    waveOutDevice.Stop();
                    waveOutDevice.Dispose();
                    lock (c_PlayLock)
                    {
                        channelStream.Close();
                        c_IsPause = c_IsPlaying = false;
                        t_playtimer.Dispose();
                        if (ws != null)
                        {
                            ws.Close();
                            ws = null;
                        }
                    }
                }
            }
            
            InvokeEvent();
        }

        public void RemoveVoice()
        {
            // The file is deleted and the name cleared only when the file exists; the edit time is
            // updated whenever a name is set.
            if (String.IsNullOrEmpty(m_VoiceFilePath))
                return;

            string voiceFile = c_basepath + "\\" + m_VoiceFilePath;

            // 이전 파일 삭제
            if (File.Exists(voiceFile))
            {
                File.Delete(voiceFile);
                m_VoiceFilePath = "";
            }

            m_lastedit = DateTime.Now;
        }

        public int ImportVoice(string importFile)
        {
            m_lastedit = DateTime.Now;

            return 0;
        }

        public int SaveAs(string savefile)
        {
            return 0;
        }

        // Event Call
        private void InvokeEvent()
        {
            // Raised after each state change so the icon, status and progress bindings read their
            // values again.
            OnPropertyChanged("Progress");
            OnPropertyChanged("Status");
            OnPropertyChanged("RecordIcon");
            OnPropertyChanged("PlaybackIcon");
            OnPropertyChanged("RecordIcon_MouseOver");
            OnPropertyChanged("PlaybackIcon_MouseOver");
            OnPropertyChanged("VoiceStatusImage");
        }

        // last dirty check for cache
        public DateTime GetLastEditDate()
        {
            return m_lastedit;
        }

        // if wav, estimate a180 size
        public long GetA180FileSize()
        {
            // An empty name, a missing file or any file-system exception gives 0.
            if (IsEmpty)
                return 0;

            try
            {
                string strFile = c_basepath + "\\" + m_VoiceFilePath;
                FileInfo finfo = new FileInfo(strFile);
                if (finfo.Exists)
                {
                    // For example, a 1000000-byte .wav counts as 100000; any other extension
                    // counts its real size.
                    if  (Path.GetExtension(strFile) == ".wav")
                        return (long)(finfo.Length * 0.1); // suppose 10 to 1 compression ration
                    else
                        return finfo.Length;
                }
            }
            catch
            {
                return 0;
            }

            return 0;
        }

        public long GetFileSize()
        {
            if (IsEmpty)
                return 0;

            try
            {
                string strFile = c_basepath + "\\" + m_VoiceFilePath;
                FileInfo finfo = new FileInfo(strFile);
                if (finfo.Exists)
                {
                    return finfo.Length;
                }
            }
            catch
            {
                return 0;
            }
            return 0;
        }

        public int toXML(XmlWriter xtw)
        {
            // Writes six child elements in the order ImportSectionXML expects; LastEdit is stored
            // as DateTime ticks.
            xtw.WriteStartElement("Section");

            xtw.WriteElementString("File", m_VoiceFilePath);
            xtw.WriteElementString("Sticker", m_StickerID);
            xtw.WriteElementString("Length", m_VoiceLength.ToString());
            xtw.WriteElementString("SectionNumber", m_SectionNumber);
            xtw.WriteElementString("LastEdit", m_lastedit.Ticks.ToString());
            xtw.WriteElementString("Description", m_Desc);
            xtw.WriteEndElement(); //Section
            return 0;
        }

        public int ImportSectionXML(XmlTextReader xtr)
        {
            try
            {
                // ReadElementString needs each named element at the current position, so the order
                // must match toXML. A failure here, such as reaching the Page end tag, returns 0.
                xtr.ReadStartElement("Section");

                m_VoiceFilePath = xtr.ReadElementString("File");
                m_StickerID = xtr.ReadElementString("Sticker");
                m_VoiceLength = Convert.ToInt32(xtr.ReadElementString("Length"));
                m_SectionNumber = xtr.ReadElementString("SectionNumber");
                m_lastedit = new DateTime(Convert.ToInt64(xtr.ReadElementString("LastEdit")));
                try
                {
                    // An absent or unreadable Description becomes empty instead of ending the
                    // import.
                    m_Desc = xtr.ReadElementString("Description");
                }
                catch
                {
                    m_Desc = "";
                }
                xtr.ReadEndElement(); //Section

                // A name with path separators or other invalid file-name characters returns -1, so
                // sections only refer to files directly in the base folder; for example,
                // "..\x.wav" fails on its backslash.
                if (!String.IsNullOrEmpty(m_VoiceFilePath) && !IsPlainFileName(m_VoiceFilePath))
                    return -1; //not a file of this folder

                if (!String.IsNullOrEmpty(m_VoiceFilePath) && !File.Exists(c_basepath + "\\" + m_VoiceFilePath) )
                    return -1; //file missing
            }
            catch 
            {
                return 0; //outoffile
            }

            return 1;
        }

        // voice files are stored directly in the base folder by name only
        private static bool IsPlainFileName(string name)
        {
            // "." and ".." contain no invalid characters, so they are checked separately.
            return name.IndexOfAny(Path.GetInvalidFileNameChars()) < 0 && name != "." && name != "..";
        }

        protected void OnPropertyChanged(string name)
        {
            PropertyChangedEventHandler handler = PropertyChanged;
            if (handler != null)
            {
                handler(this, new PropertyChangedEventArgs(name));
            }
        }
    }
}
