using System;
using System.Runtime.InteropServices;
using System.Windows.Forms;

namespace Zentelix.WaveformAudio
{
    /// <summary>
    /// ウェーブ・フォーム・オーディオ．
    /// </summary>
    /// <remarks><para>
    /// ウェーブ・フォーム・オーディオ(*.wav)の読み書き，再生を行うクラスです．
    /// デストラクタで ResetPlay を実行し，再生中の出力を停止します．</para>
    /// <para>
    /// 読み込みと再生ができるのは，ファイルのデータ形式が PCM のときです．
    /// 書き込みは，PCM 以外の形式で行うことはできません．</para>
    /// <para>
    /// SetData と GetData に float[] 版が用意されていますが，
    /// 内部ではすべて short 型で処理を行なっています．</para></remarks>
    public class WaveformAudio
    {
        // WINMM.DLL呼び出し用の定数
        protected const uint CALLBACK_NULL = 0;
        protected const int SEEK_SET = 0;
        /// <summary>
        /// These values are passed straight to winmm and must match its definitions.
        /// </summary>
        protected const uint MMIO_ALLOCBUF = 0x00010000;
        protected const uint MMIO_CREATE = 0x00001000;
        /// <summary>
        /// MMIO_CREATERIFF and MMIO_FINDRIFF share 0x20 because one is a flag for mmioCreateChunk
        /// and the other for mmioDescend.
        /// </summary>
        protected const uint MMIO_CREATERIFF = 0x00000020;
        protected const uint MMIO_FINDCHUNK = 0x00000010;
        protected const uint MMIO_FINDRIFF = 0x00000020;
        protected const uint MMIO_READ = 0x00000000;
        protected const uint MMIO_WRITE = 0x00000001;
        protected const uint MMSYSERR_NOERROR = 0;
        /// <summary>
        /// All bits set, which asks waveOutOpen to pick a suitable output device.
        /// </summary>
        protected const uint WAVE_MAPPER = unchecked((uint)-1);
        protected const uint WHDR_DONE = 0x00000001;

        // WAVデータファイル構造
        protected struct MMCKINFO
        {
           /// <summary>
           /// This struct and the two below are passed by reference to winmm, so field order and
           /// types must stay as they are.
           /// </summary>
           public uint ckid;           // chunk ID
           public uint ckSize;         // chunk size
           public uint fccType;        // form type or list type
           public uint dwDataOffset;   // offset of data portion of chunk
           public uint dwFlags;        // flags used by MMIO functions
        }

        protected struct WAVEFORMATEX
        {
           public ushort wFormatTag;       // フォーマットID    （PCM=1）
           public ushort nChannels;        // チャンネル数      (モノラル=1，ステレオ=2)
           public uint   nSamplesPerSec;   // サンプリングレート （Hz）
           public uint   nAvgBytesPerSec;  // 平均データ転送量 (byte/sec)
           public ushort nBlockAlign;      // ブロックサイズ     (byte/sample)
           public ushort wBitsPerSample;   // サンプルあたりのビット数  
           public ushort cbSize;           // 拡張部分のサイズ(byte数)
        }

        /// <summary>ウェーブフォーム用のヘッダ</summary>
        protected struct WAVEHDR
        {
           /// <summary>
           /// Pointer-sized fields make the struct size differ between 32-bit and 64-bit processes,
           /// so it is measured with Marshal.SizeOf.
           /// </summary>
           public IntPtr  lpData;          // 波形データバッファへのポインタ
           public uint    dwBufferLength;  // 波形データバッファ長(byte)
           public uint    dwBytesRecorded; // 録音済みのバイト数
           public IntPtr  dwUser;          // ユーザデータ
           public uint    dwFlags;         // WAVEHDR  構造体のオプション情報を提供するフラグ
           public uint    dwLoops;         // 連続再生回数
           public IntPtr  lpNext;          // 予約
           public uint    reserved;        // 予約
        }

        private byte[] inBuffer_;           // 入力データのバッファ
        /// <summary>
        /// Filled by SetData; Play and Write both read from it, so SetData must run before either.
        /// </summary>
        private byte[] outBuffer_;          // 出力データのバッファ（再生はこっちや）
        private short[] xn_ = new short[0]; // モノラルの出力はこっちや．

        private WAVEFORMATEX fmtIn_;        // 読み込んだWAVデータの形式
        private WAVEFORMATEX fmtOut_;       // 書き出すWAVデータの形式

        private int nDataByte_;             // 目的音のバイト数
        /// <summary>
        /// Counts frames, not bytes: 176400 bytes of 16-bit stereo at 4 bytes per frame give 44100.
        /// </summary>
        private int nData_;                 // 目的音の標本数
        /// <summary>
        /// True only between a successful waveOutOpen and the matching close; IsPlay and ResetPlay
        /// rely on it.
        /// </summary>
        private bool flagOpen_;             // 再生バッファの生死確認

        // WAV再生用
        private IntPtr  hwo_;               // 再生操作用のポインタ

        /// <summary>
        /// A one-element array so the header can be pinned as an object; the driver writes dwFlags
        /// into this memory while playing.
        /// </summary>
        private WAVEHDR[] waveHeader_ = new WAVEHDR[1];  // 再生管理用（再生中は固定する）
        private GCHandle hBuffer_;          // 再生中の出力データの固定用
        private GCHandle hHeader_;          // 再生中のヘッダの固定用

        // ファイルのサイズ設定用
        private readonly int maxSize_;      // WAVデータのバイトサイズ上限
        private readonly int sizeOfWAVEHDR_;
        private readonly int sizeOfWAVEFORMATEX_;

        /// <summary>
        /// コンストラクタ．
        /// </summary>
        /// <param name="maxSize">バッファのサイズ．単位は MegaBytes，初期値は 64 MegaBytes）</param>
        public WaveformAudio(int maxSize = 64)
        {
            flagOpen_ = false;

            // Megabytes to bytes: 64 gives 67108864. The product is int, so maxSize must stay
            // below 2048.
            maxSize_ = maxSize * 1024 * 1024;
            sizeOfWAVEHDR_ = Marshal.SizeOf(typeof(WAVEHDR));
            sizeOfWAVEFORMATEX_ = Marshal.SizeOf(typeof(WAVEFORMATEX));
        }

        /// <summary>
        /// デストラクタ．再生中であれば再生を停止する．
        /// </summary>
        ~WaveformAudio()
        {
            // Stops a device that is still open when the object is collected.
            ResetPlay();
        }

        //-------public method----------//

        /// <summary>
        /// ファイルの読み込み
        /// </summary>
        /// <param name="fileName">読み込み対象のファイル（*.wav）を指定する．</param>
        /// <returns>正しく読み出されたとき true, それ以外 false</returns>
        public bool Read(string fileName)
        {
            // ファイルを開く
            IntPtr hmmio = mmioOpen(fileName, IntPtr.Zero, MMIO_ALLOCBUF);
            if (hmmio == IntPtr.Zero)
            { // Fail to open.
                return ErrorMessage("ファイルのオープンに失敗しました．");
            }

            MMCKINFO parentChunk = new MMCKINFO();
            // With MMIO_FINDRIFF, mmioDescend looks for a RIFF chunk whose form type is WAVE.
            parentChunk.fccType = mmioStringToFOURCC("WAVE", 0);

            // The uint overload passes 0 as the parent, so the search runs at the top level of the
            // file.
            uint error = mmioDescend(hmmio, ref parentChunk, 0, MMIO_FINDRIFF);
            if (error != MMSYSERR_NOERROR)
            {   // fail to mmioDescend.
                return ErrorMessageClose("ウェーブフォームファイルではありません．", hmmio);
            }

            // Each helper closes the file on failure, and DataChunk also closes it on success, so
            // every return path closes the file.
            if (!FmtChunk(hmmio, parentChunk)) { return false; }
            if (!DataChunk(hmmio, parentChunk)) { return false; }

            // Frames are bytes divided by block size: 4000 bytes at nBlockAlign 4 give 1000. A
            // zero nBlockAlign throws DivideByZeroException.
            nData_ = nDataByte_ / fmtIn_.nBlockAlign;
            return true;
        }


        /// <summary>
        /// 書き込み．
        /// </summary>
        /// <param name="fileName">書き込むファイル（*.wav）を指定する．</param>
        /// <returns>書き出しに成功すれば true, それ以外 false</returns>
        /// <remarks>
        /// 書き出すデータを用意してから使用します．
        /// データが準備されていなければエラーを表示します．
        /// </remarks>
        public bool Write(string fileName)
        {
            // nData_ is set by Read or SetData, but only SetData fills outBuffer_, so SetData must
            // run before Write.
            if (nData_ == 0)
            {
                return ErrorMessage("データが準備されていません");
            }
            // Bytes follow the output format: 1000 mono 16-bit frames give 2000 bytes.
            nDataByte_ = fmtOut_.nBlockAlign * nData_;

            // ファイルを開く
            IntPtr hmmio = mmioOpen(fileName, IntPtr.Zero, MMIO_CREATE | MMIO_ALLOCBUF | MMIO_WRITE);
            if (hmmio == IntPtr.Zero)
            { // Fail to open.
                return ErrorMessage("ファイルのオープンに失敗しました．");
            }
            mmioSeek(hmmio, 0, SEEK_SET);

            MMCKINFO parentChunk = new MMCKINFO();
            parentChunk.fccType = mmioStringToFOURCC("WAVE", 0);
            // A placeholder; mmioAscend on parentChunk later writes the real size.
            parentChunk.ckSize  = 0;

            mmioCreateChunk(hmmio, ref parentChunk, MMIO_CREATERIFF);

            MMCKINFO subChunk = new MMCKINFO();
            // mmioStringToFOURCC pads the three letters with a space to make four characters.
            subChunk.ckid = mmioStringToFOURCC("fmt", 0);
            subChunk.ckSize = (uint)sizeOfWAVEFORMATEX_;
            mmioCreateChunk(hmmio, ref subChunk, 0);
            mmioWrite(hmmio, ref fmtOut_, sizeOfWAVEFORMATEX_);
            // Closing the fmt chunk first makes the data chunk follow it.
            mmioAscend(hmmio, ref subChunk, 0);

            subChunk.ckid = mmioStringToFOURCC("data", 0);
            subChunk.ckSize = (uint)nDataByte_;
            mmioCreateChunk(hmmio, ref subChunk, 0);
            // Pinned so the GC cannot move outBuffer_ while winmm copies from its address.
            GCHandle hObject = GCHandle.Alloc(outBuffer_, GCHandleType.Pinned);
            int writesize = mmioWrite(hmmio, hObject.AddrOfPinnedObject(), nDataByte_);
            if (hObject.IsAllocated) { hObject.Free(); }

            if (writesize != nDataByte_)
            {   // fail to mmioWrite.
                return ErrorMessageClose("ファイルの書き込みに失敗しました．", hmmio);
            }

            // Ascend inner before outer so the RIFF size written last includes the whole data
            // chunk.
            mmioAscend(hmmio, ref subChunk, 0);
            mmioAscend(hmmio, ref parentChunk, 0);

            mmioFlush(hmmio, 0);
            mmioClose(hmmio, 0);

            return true;
        }

        /// <summary>
        /// データを monaural short形式に変換する．
        /// </summary>
        public void ToShortMono()
        {
            xn_ = new short[nData_];

            // フォーマット変換（モノラル）
            if (fmtIn_.wBitsPerSample == 8)
            {   // 8bit （偶数チャンネルは左のデータ，奇数チャンネルは右のデータ）
                if (NumberOfChannels == 1)
                {   // モノラルのタイプ
                    for (int i = 0; i < nData_; i++)
                    {   // [0,255] を [-32768,32767] に無理やり変換
                        // 8-bit PCM is unsigned around 128: 0 gives -32768, 128 gives 0, 255 gives
                        // 32512.
                        xn_[i] = (short)((GetByte(i) - 128) << 8);
                    }
                }
                else
                {   // ステレオのタイプ
                    for (int i = 0; i < nData_; i++)
                    {   // [0,255] を足して [0,510] それから [-32768,32767] に無理やり変換
                        // The channel sum minus 256 lies in [-256,254]; times 128 that is
                        // [-32768,32512].
                        xn_[i] = (short)((GetByte(2 * i) + GetByte(2 * i + 1) - 256) << 7);
                    }
                }
            }
            else
            {   // 16bit 
                // Any depth other than 8 bits takes this branch and is read as 16-bit.
                if (NumberOfChannels == 1)
                {   // モノラルのタイプ
                    for (int i = 0; i < nData_; i++)
                    {   // 適当にキャストしている感じです．
                        // The index is a byte offset, 2 bytes per mono frame.
                        xn_[i] = GetShort(2 * i);
                    }
                }
                else
                {   // ステレオのタイプ
                    for (int i = 0; i < nData_; i++)
                    {   // 平均して，[-32768,32767] の範囲に収まるように適当に補正
                        // The sum is int, so it cannot overflow; 32767 and 32767 average to 32767.
                        xn_[i] = (short)((GetShort(4 * i) + GetShort(4 * i + 2)) / 2);
                    }
                }
            }

            fmtOut_.wFormatTag = fmtIn_.wFormatTag;
            // Output is always mono 16-bit whatever the input depth, so a block is 2 bytes and
            // 44100 Hz gives 88200 bytes per second.
            fmtOut_.nChannels = 1;
            fmtOut_.nSamplesPerSec = fmtIn_.nSamplesPerSec;
            fmtOut_.nAvgBytesPerSec = 2 * fmtIn_.nSamplesPerSec;
            fmtOut_.nBlockAlign = 2;
            fmtOut_.wBitsPerSample = 16;
            fmtOut_.cbSize = fmtIn_.cbSize;
        }

        /// <summary>
        /// 読み込んだままのオリジナルの波形を再生します．
        /// </summary>
        public bool PlayOriginal()
        {
            // The input format goes to the driver as read, so 8-bit and stereo files play
            // unchanged.
            return PlayAudio(fmtIn_, inBuffer_);
        }

        /// <summary>
        /// 計算などして処理されたあとの波形を再生します．
        /// </summary>
        public bool Play()
        {
            // fmtOut_ and outBuffer_ must describe the same samples, which SetData ensures.
            return PlayAudio(fmtOut_, outBuffer_);
        }

        /// <summary>
        /// 再生終了を待つ
        /// </summary>
        public void WaitEndOfPlay()
        {
            waveOutUnprepareHeader(hwo_, ref waveHeader_[0], (uint)sizeOfWAVEHDR_);
            // Polls the done bit that the driver sets; IsPlay is false at once when no device is
            // open.
            do
            {   // WaitEndOfPlay
            } while (IsPlay);
            waveOutClose(hwo_);
            flagOpen_ = false;
            if (hBuffer_.IsAllocated) { hBuffer_.Free(); }
            if (hHeader_.IsAllocated) { hHeader_.Free(); }
        }

        /// <summary>
        /// 実行中の再生を強制終了する．
        /// </summary>
        public void ResetPlay()
        {
            // Returns when nothing is open, so repeated calls and the finalizer do nothing extra.
            if (!flagOpen_) { return; }

            // waveOutReset marks the queued header done, so the following unprepare does not fail
            // as still playing.
            waveOutReset(hwo_);
            waveOutUnprepareHeader(hwo_, ref waveHeader_[0], (uint)sizeOfWAVEHDR_);
            waveOutClose(hwo_);
            flagOpen_ = false;
            if (hBuffer_.IsAllocated) { hBuffer_.Free(); }
            if (hHeader_.IsAllocated) { hHeader_.Free(); }
        }

        /// <summary>
        /// データを配列に格納します．
        /// </summary>
        /// <param name="yn">データを格納する配列．</param>
        /// <returns>取得できたデータの数</returns>
        public int GetData(short[] yn)
        {
            // On empty data a message is shown, 0 is returned and yn is not touched.
            if (xn_.Length == 0)
            {
                ErrorMessage("変換されたデータが準備されていません．");
            }
            else
            {
                // yn must hold at least xn_.Length elements.
                for (int i = 0; i < xn_.Length; i++)
                {
                    yn[i] = xn_[i];
                }
            }
            return xn_.Length;
        }


        /// <summary>
        /// データを配列に格納します．
        /// </summary>
        /// <param name="yn">データを格納する配列．</param>
        /// <returns>取得できたデータの数</returns>
        public int GetData(float[] yn)
        {
            if (xn_.Length == 0)
            {
                ErrorMessage("変換されたデータが準備されていません．");
            }
            else
            {
                for (int i = 0; i < xn_.Length; i++)
                {
                    yn[i] = xn_[i];
                }
            }
            return xn_.Length;
        }
        
        /// <summary>
        /// モノラルのデータを，再生デバイス（スピーカー，ヘッドフォン）に出力できるデータにセットします．
        /// </summary>
        /// <param name="un">出力データ [-32768.0,32767.0]．</param>
        /// <param name="fs">出力データのサンプリング周波数（データ数/sec）</param>
        public void SetData(short[] un, int fs)
        {
            // Output becomes mono 16-bit at fs, two bytes per sample.
            SetWAVEFORMATEX_16M(fs);
            nData_ = un.Length;
            outBuffer_ = new byte[2 * nData_];

            for (int i = 0; i < nData_; i++)
            {
                // BitConverter uses machine byte order, which matches WAV's little-endian data on
                // little-endian hosts.
                Array.Copy(BitConverter.GetBytes(un[i]), 0, outBuffer_, 2 * i, 2);
            }
        }

        /// <summary>
        /// モノラルのデータを，再生デバイス（スピーカー，ヘッドフォン）に出力できるデータにセットします．
        /// </summary>
        /// <param name="un">出力データ [-32768.0,32767.0]．</param>
        /// <param name="fs">出力データのサンプリング周波数（データ数/sec）</param>
        public void SetData(float[] un, int fs)
        {
            SetWAVEFORMATEX_16M(fs);
            nData_ = un.Length;
            outBuffer_ = new byte[2 * nData_];

            for (int i = 0; i < nData_; i++)
            {
                // On the first out-of-range value the method stops; earlier samples are kept, the
                // rest stay zero, and nData_ still counts all of them.
                if (un[i] < -32768 || 32767 < un[i])
                {
                    ErrorMessage("short型で表せないデータです．");
                    return;
                }
                // The cast truncates toward zero: 1.9 gives 1 and -1.9 gives -1.
                Array.Copy(BitConverter.GetBytes((short)un[i]), 0, outBuffer_, 2 * i, 2);
            }
        }

        /// <summary>
        /// 再生デバイスが再生中かどうか
        /// </summary>
        /// <value>再生されていれば true, それ以外 false</value>
        public bool IsPlay
        {
            get
            {
                if (!flagOpen_) { return false; }
                // WHDR_DONE (done bit): This bit is set by the device driver.It is cleared when the buffer is sent to the driver with the waveInAddBuffer or waveOutWrite function.


                // audio wave is playing or stopped.
                return !((waveHeader_[0].dwFlags & WHDR_DONE) == WHDR_DONE);
            }
        }

        public int Length
        {
            get { return nData_; }
        }

        /// <summary>
        /// Sampling rate and channel count always describe the input file, not the output.
        /// </summary>
        public int SamplingFrq
        {
            get { return (int)fmtIn_.nSamplesPerSec; }
        }

        public int NumberOfChannels
        {
            get { return fmtIn_.nChannels; }
        }

        // -------- protected method ------- //

        /// <summary>入力データのバイト値を取得する</summary>
        protected short GetByte(int n)
        {
            // Returns the unsigned byte widened to short, so subtracting 128 does not wrap.
            return inBuffer_[n];
        }

        protected short GetShort(int n)
        {
            return BitConverter.ToInt16(inBuffer_, n);
        }

        /// <summary>
        /// エラーメッセージボックスを表示
        /// </summary>
        /// <param name="message">エラーメッセージ</param>
        /// <returns>常に false（エラー表示の一部）</returns>
        protected bool ErrorMessage(string message)
        {
            // Shows a modal box, so the caller blocks until it is dismissed.
            System.Windows.Forms.MessageBox.Show(message,
                "*.wav 操作エラー",
                MessageBoxButtons.OK,
                MessageBoxIcon.Exclamation);

            return false; // エラー表示：false
        }

        /// <summary>
        /// エラーメッセージボックスを表示して，ファイルを閉じる．
        /// </summary>
        /// <param name="message">エラーメッセージ</param>
        /// <param name="hmmio">ファイルのハンドル</param>
        /// <returns>常に false（エラー表示の一部）</returns>
        protected bool ErrorMessageClose(string message, IntPtr hmmio)
        {
            mmioClose(hmmio, 0);
            return ErrorMessage(message); // エラー表示：false
        }

        /// <summary>
        /// 出力データバッファを用意する
        /// </summary>
        /// <param name="n">モノラルのデータ数</param>
        protected void SetOutBufferSize(int n)
        {
            nData_ = n;
            // n is frames; 2 bytes times 2 channels, so 1000 frames give 4000 bytes.
            outBuffer_ = new byte[2 * nData_ * 2];
        }

        /// <summary>
        /// 出力データバッファにショート型の値を格納する
        /// </summary>
        /// <param name="x">出力データ [-32768,32767]</param>
        /// <param name="n">どこにおくか</param>
        protected void SetOutBuffer(short x, int n)
        {
            // n counts samples across both channels; sample n starts at byte 2n.
            Array.Copy(BitConverter.GetBytes(x), 0, outBuffer_, 2 * n, 2);
        }

        /// <summary>
        /// 入力 WAV フォーマット
        /// </summary>
        /// <value>入力されたWAVデータのフォーマットを取得します</value>
        protected WAVEFORMATEX FormatIn { get { return fmtIn_; } }

        /// <summary>
        /// 出力 WAV フォーマット
        /// </summary>
        /// <value>出力するWAVデータのフォーマットを設定します</value>
        protected WAVEFORMATEX FormatOut { set { fmtOut_ = value; } }

        /// <summary>
        /// Read メソッドのパーツ．fmt チャンクの検査．
        /// </summary>
        /// <param name="hmmio">ファイルのハンドル</param>
        /// <param name="parentChunk">親チャンク情報</param>
        /// <returns>true：受け入れ可能な fmt チャンクのフォーマット</returns>
        private bool FmtChunk(
            IntPtr hmmio,
            MMCKINFO parentChunk)
        {
            // fmt チャンクを親チャンクから下降
            MMCKINFO childChunk = new MMCKINFO();
            // With MMIO_FINDCHUNK the search stays inside parentChunk.
            childChunk.ckid = mmioStringToFOURCC("fmt", 0);
            uint error
                = mmioDescend(hmmio, ref childChunk, ref parentChunk, MMIO_FINDCHUNK);
            if (error != MMSYSERR_NOERROR)
            {   // fail to mmioDescend.
                return ErrorMessageClose("fmt チャンクが見つかりません．", hmmio);
            }

            // fmt チャンクから WAVE フォーマット取得
            int readLength = (int)Math.Min(childChunk.ckSize, (uint)sizeOfWAVEFORMATEX_);
            // Reads no more than the chunk holds; a 16-byte PCM fmt chunk leaves cbSize with its
            // earlier value.
            int readsize = mmioRead(hmmio, ref fmtIn_, readLength);
            if (readsize == -1)
            {   // fail to mmioRead.
                return ErrorMessageClose("fmt チャンク読み取りエラー．", hmmio);
            }
            // Ascending moves past fmt, so DataChunk searches from there and the data chunk must
            // come after fmt.
            error = mmioAscend(hmmio, ref childChunk, 0);

            // PCM 以外は扱えない
            if (fmtIn_.wFormatTag != 1)
            {
                fmtOut_.wFormatTag = fmtIn_.wFormatTag;
                return ErrorMessageClose("PCM 以外のデータ形式は扱えません．", hmmio);
            }

            return true;
        }

        /// <summary>
        /// Read メソッドのパーツ．data チャンクの検査．
        /// </summary>
        /// <param name="hmmio">ファイルのハンドル</param>
        /// <param name="parentChunk">親チャンク情報</param>
        /// <returns>true：受け入れ可能</returns>
        private bool DataChunk(
            IntPtr hmmio,
            MMCKINFO parentChunk)
        {
            // data チャンクを親チャンクから下降
            MMCKINFO childChunk = new MMCKINFO();
            childChunk.ckid = mmioStringToFOURCC("data", 0);
            uint error
                = mmioDescend(hmmio, ref childChunk, ref parentChunk, MMIO_FINDCHUNK);
            if (error != MMSYSERR_NOERROR)
            {   // fail to mmioDescend.
                return ErrorMessageClose("data チャンクが見つかりません．", hmmio);
            }
            // data チャンクのサイズチェック
            nDataByte_ = (int)childChunk.ckSize;
            // Checked before allocating, so an oversized chunk never creates the buffer.
            if (nDataByte_ > maxSize_)
            {   // ファイルサイズが大きすぎます．
                return ErrorMessageClose("データ数が最大値（"+(maxSize_/1048576).ToString()+"MBytes）以上です．", hmmio);
            }
            // data チャンクから WAVE データ取得
            inBuffer_ = new byte[nDataByte_];
            // Pinned so the GC cannot move inBuffer_ while winmm writes into it.
            GCHandle hObject = GCHandle.Alloc(inBuffer_, GCHandleType.Pinned);
            int readsize = mmioRead(hmmio, hObject.AddrOfPinnedObject(), nDataByte_);
            if (hObject.IsAllocated) { hObject.Free(); }

            if (readsize != nDataByte_)
            {   // fail to mmioRead.
                return ErrorMessageClose("data チャンク読み取りエラー．", hmmio);
            }
            mmioClose(hmmio, 0);

            return true;
        }

        /// <summary>
        /// 再生処理を実行する
        /// </summary>
        /// <param name="fmt">WAVのフォーマット</param>
        /// <param name="buffer">出力データ</param>
        /// <returns>成功すれば true, それ以外 false（エラー表示の一部）</returns>
        /// <remarks>
        /// PCM 以外のデータ形式での再生は行えません．
        /// 不具合や遅延を避けるために，再生するまでに必ず ResetPlay メソッドを実行します．
        /// </remarks>
        private bool PlayAudio(WAVEFORMATEX fmt, byte[] buffer)
        {
            // データフォーマットチェック
            if (fmt.wFormatTag != 1)
            {
                return ErrorMessage("PCM 以外のデータ形式は扱えません．");
            }

            // 再生中の場合
            ResetPlay();

            // WaveOutOpen
            uint error = waveOutOpen(ref hwo_, WAVE_MAPPER, ref fmt, 0, 0, CALLBACK_NULL);
            if (error != MMSYSERR_NOERROR)
            {
                return ErrorMessage("ウェーブフォームドライバをオープンできません．");
            }
            // From here the device must be closed on every path; ResetPlay and IsPlay test this
            // flag.
            flagOpen_ = true;

            // ドライバは再生が終わるまでバッファとヘッダを使うので，ResetPlay か WaitEndOfPlay まで固定しておく．
            hBuffer_ = GCHandle.Alloc(buffer, GCHandleType.Pinned);
            // The header array is pinned too, because the driver updates dwFlags in place.
            hHeader_ = GCHandle.Alloc(waveHeader_, GCHandleType.Pinned);
            waveHeader_[0].lpData = hBuffer_.AddrOfPinnedObject();
            // Rounded down to whole blocks: 4003 bytes at nBlockAlign 4 give 4000; a null buffer
            // gives 0.
            waveHeader_[0].dwBufferLength = (uint)(fmt.nBlockAlign * ((buffer?.Length ?? 0) / fmt.nBlockAlign));
            waveHeader_[0].dwFlags = 0;
            waveHeader_[0].dwLoops = 0;

            error = waveOutPrepareHeader(hwo_, ref waveHeader_[0], (uint)sizeOfWAVEHDR_);
            if (error != MMSYSERR_NOERROR)
            {
                ErrorMessage("ウェーブヘッダの初期化に失敗しました．");
                waveOutClose(hwo_);
                flagOpen_ = false;
                hBuffer_.Free();
                hHeader_.Free();
                return false;
            }

            // START PLAY
            waveOutWrite(hwo_, ref waveHeader_[0], (uint)sizeOfWAVEHDR_);

            // Returns while playback continues; the buffer stays pinned until ResetPlay or
            // WaitEndOfPlay.
            return true;
        }

        /// <summary>
        /// WAVフォーマットを設定する．データタイプ short 型の設定．
        /// </summary>
        /// <param name="fs">出力データのサンプリング周波数</param>
        /// <remarks>
        /// 扱うのはデータ数であって，フレーム数を扱うわけではない．
        /// 8bit = 1byte，16bit = 2byte なのご注意ください．</remarks>
        private void SetWAVEFORMATEX_16M(int fs)
        {
            fmtOut_.wFormatTag = 1;
            fmtOut_.nChannels = 1;
            fmtOut_.nSamplesPerSec = (uint)fs;
            fmtOut_.nAvgBytesPerSec = (uint)(2 * fs);
            fmtOut_.nBlockAlign = 2;
            fmtOut_.wBitsPerSample = 16;
            fmtOut_.cbSize = 0;
        }


        // WINMM.DLL の関数の宣言
        [DllImport("winmm.dll")]
        protected static extern uint mmioAscend(
            IntPtr hmmio,                       // handle to a multimedia file 
            ref MMCKINFO lpck,                  // address of structure with chunk information 
            uint wFlags);                       // flags for ascending 

        [DllImport("winmm.dll")]
        protected static extern uint mmioClose(
            IntPtr hmmio,                       // handle to a multimedia file 
            uint wFlags);                       // flags for closing 

        [DllImport("winmm.dll")]
        protected static extern uint mmioCreateChunk(
            IntPtr hmmio,                       // handle to a multimedia file 
            ref MMCKINFO lpcki,                 // address of structure with chunk information 
            uint wFlags);                       // flags for creating 
 
        [DllImport("winmm.dll")]
        protected static extern uint mmioDescend(
            IntPtr hmmio,                       // handle to a multimedia file 
            ref MMCKINFO lpck,                  // structure receiving chunk information 
            ref MMCKINFO lpckParent,            // address of structure with parent chunk information 
            uint wFlags);                       // flags for descending 
 
        [DllImport("winmm.dll")]
        protected static extern uint mmioDescend(
            IntPtr hmmio,                       // handle to a multimedia file 
            ref MMCKINFO lpck,                  // structure receiving chunk information 
            uint lpcParant,                     // address of structure with parent chunk information 
            uint wFlags);                       // flags for descending 

        [DllImport("winmm.dll")]
        protected static extern uint mmioFlush(
            IntPtr hmmio,                       // handle to a multimedia file 
            uint fuFlush);                      // flags for flushing buffer 
        
        [DllImport("winmm.dll")]
        protected static extern IntPtr mmioOpen(
            string szFileName,                  // file name 
            IntPtr lpmmioinfo,                  // structure with additional information 
            uint dwOpenFlags);                  // flags for file open operation 
 
        [DllImport("winmm.dll")]
        protected static extern int mmioRead(
            IntPtr hmmio,                       // handle to a multimedia file 
            IntPtr pch,                         // pointer to buffer that receives data 
            int cch);                           // number of bytes to read

        [DllImport("winmm.dll")]
        protected static extern int mmioRead(
            IntPtr hmmio,                       // handle to a multimedia file 
            ref WAVEFORMATEX pch,               // pointer to buffer for formatted data 
            int cch);                           // number of bytes to read

        [DllImport("winmm.dll")]
        protected static extern int mmioSeek(
            IntPtr hmmio, 
            uint lOffset, 
            int iOrigin);
            
        [DllImport("winmm.dll")]
        protected static extern uint mmioStringToFOURCC(
            string sz,                          // four-character-code string 
            uint wFlags);                       // flags for code translation 

        [DllImport("winmm.dll")]
        protected static extern int mmioWrite(
            IntPtr hmmio,                       // handle to a multimedia-data source 
            IntPtr pch,                         // pointer to buffer that has data 
            int cch);                           // number of bytes to write 
 
        [DllImport("winmm.dll")]
        protected static extern int mmioWrite(
            IntPtr hmmio,                       // handle to a multimedia-data source 
            ref WAVEFORMATEX pch,               // pointer to buffer that has formatted data 
            int cch);                           // number of bytes to write 
 
        [DllImport("winmm.dll")]
        protected static extern uint waveOutClose(
            IntPtr hwo);

        [DllImport("winmm.dll")]
        protected static extern uint waveOutOpen(
            ref IntPtr phwo, 
            uint uDeviceID, 
            ref WAVEFORMATEX pwfx, 
            uint dwCallback, 
            uint dwInstance, 
            uint dwOpen);

        [DllImport("winmm.dll")]
        protected static extern uint waveOutPrepareHeader(
            IntPtr hwo, 
            ref WAVEHDR pwh,
            uint cbwh);

        [DllImport("winmm.dll")]
        protected static extern uint waveOutReset(
            IntPtr hwo);

        [DllImport("winmm.dll")]
        protected static extern uint waveOutUnprepareHeader(
            IntPtr hwo, 
            ref WAVEHDR pwh, 
            uint cbwh);

        [DllImport("winmm.dll")]
        protected static extern uint waveOutWrite(
            IntPtr hwo, 
            ref WAVEHDR pwh, 
            uint cbwh);
    }
}
