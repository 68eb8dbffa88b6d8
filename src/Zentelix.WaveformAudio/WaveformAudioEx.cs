/*
 * Adds stereo handling to the base WAV reader and player. After Read has loaded an interleaved
 * two-channel PCM input buffer, ToShortStereo splits it into separate left and right short arrays,
 * which GetData then copies out as short or float. In the other direction, SetData interleaves
 * left and right arrays into the inherited output buffer as 16-bit stereo and sets the matching
 * output format, so the base Play and Write use that data. These stereo arrays are kept apart from
 * the base class's mono array.
 */
namespace Zentelix.WaveformAudio
{
    /// <summary>
    /// WaveformAudio クラスの拡張．
    /// </summary>
    /// <remarks>
    /// ステレオのデータに対する設定，取得メソッドを追加します．
    /// </remarks>
    public class WaveformAudioEx : WaveformAudio
    {
        /// <summary>
        /// Stays empty until ToShortStereo succeeds; GetData uses an empty array to detect that no
        /// conversion has run.
        /// </summary>
        private short[] xnL_ = new short[0];    // ステレオの output 用
        private short[] xnR_ = new short[0];    // ステレオの output 用

        /// <summary>
        /// コンストラクタ
        /// </summary>
        /// <param name="maxSize">*.wav データの最大サイズ．単位は MegaBytes，初期値は 64 MegaBytes</param>
        public WaveformAudioEx (int maxSize = 64) : base(maxSize) { }

        /// <summary>
        /// ステレオの処理
        /// </summary>
        /// <remarks>
        /// ステレオのデータに対してモノラル処理をするのであれば，このメソッドに加えて
        /// 基底クラスの ToShortMono メソッドを呼び出す．
        /// ステレオそのままの出力処理の場合は，SetData メソッドを使用する．
        /// </remarks>
        public bool ToShortStereo()
        {
            // モノラルデータであればエラー
            if (NumberOfChannels != 2)
            {
                return ErrorMessage("データがステレオではありません．");
            }

            // Length is the number of frames: the data chunk's byte count divided by the block
            // size set in Read.
            xnL_ = new short[Length];
            xnR_ = new short[Length];

            // フォーマット変換（ステレオ）
            if (FormatIn.wBitsPerSample == 8)
            {   // 8bit （偶数チャンネルは左のデータ，奇数チャンネルは右のデータ）

                // ステレオのタイプ
                for (int i = 0; i < Length; i++)
                {   // [0,255] を [-32768,32767] に無理やり変換
                    // Even bytes are left and odd bytes are right; unsigned 8-bit is centred on
                    // 128, so a byte of 200 becomes (200 - 128) << 8 = 18432.
                    xnL_[i] = (short)((GetByte(2 * i) - 128) << 8);
                    xnR_[i] = (short)((GetByte(2 * i + 1) - 128) << 8);
                }
            }
            else
            {   // 16bit
                // ステレオのタイプ
                for (int i = 0; i < Length; i++)
                {   // 適当にキャストしている感じです．
                    // A 16-bit stereo frame is 4 bytes: left at offset 4i, right at 4i + 2.
                    xnL_[i] = GetShort(4 * i);
                    xnR_[i] = GetShort(4 * i + 2);
                }
            }

            // The output format is left unchanged here.
            return true;
        }

        /// <summary>
        /// short型のステレオのデータを取得します．
        /// </summary>
        /// <param name="ynL">左チャンネルのデータを格納する配列．</param>
        /// <param name="ynR">右チャンネルのデータを格納する配列．</param>
        /// <returns>取得できたデータの数</returns>
        public int GetData(short[] ynL, short[] ynR)
        {
            if (xnL_.Length == 0)
            {
                ErrorMessage("変換されたデータが準備されていません．");
            }
            else
            {
                // Both loops run to the left array's length, since both arrays were allocated with
                // the same Length; each destination array must be at least that long.
                for (int i = 0; i < xnL_.Length; i++)
                {
                    ynL[i] = xnL_[i];
                }
                for (int i = 0; i < xnL_.Length; i++)
                {
                    ynR[i] = xnR_[i];
                }
            }
            return xnL_.Length;
        }

        /// <summary>
        /// float型データの取得
        /// </summary>
        /// <param name="ynL">左チャンネルのデータを格納する配列．</param>
        /// <param name="ynR">右チャンネルのデータを格納する配列．</param>
        /// <returns>取得できたデータの数</returns>
        public int GetData(float[] ynL, float[] ynR)
        {
            if (xnL_.Length == 0)
            {
                ErrorMessage("変換されたデータが準備されていません．");
            }
            else
            {
                for (int i = 0; i < xnL_.Length; i++)
                {
                    ynL[i] = xnL_[i];
                }
                for (int i = 0; i < xnL_.Length; i++)
                {
                    ynR[i] = xnR_[i];
                }
            }
            return xnL_.Length;
        }

        /// <summary>
        /// short型ステレオ（L/R）のデータを，再生デバイス（スピーカー，ヘッドフォン）に出力できるデータにセットします．
        /// </summary>
        public void SetData(short[] unL, short[] unR, int fs)
        {
            // Must run before the buffer is filled, because Write derives its byte count from the
            // block size of 4 set here.
            setWAVEFORMATEX_16S(fs);
            // Allocates 4 bytes per frame.
            SetOutBufferSize(unL.Length);

            for (int i = 0; i < unL.Length; i++)
            {
                // SetOutBuffer writes at byte 2 * index, so frame i puts left at bytes 4i..4i+1
                // and right at 4i+2..4i+3; unR must be at least as long as unL.
                SetOutBuffer(unL[i], 2 * i);
                SetOutBuffer(unR[i], 2 * i + 1);
            }
        }

        /// <summary>
        /// float型ステレオ（L/R）のデータを，再生デバイス（スピーカー，ヘッドフォン）に出力できるデータにセットします．
        /// </summary>
        public void SetData(float[] unL, float[] unR, int fs)
        {
            setWAVEFORMATEX_16S(fs);
            SetOutBufferSize(unL.Length);

            for (int i = 0; i < unL.Length; i++)
            {
                // At the first pair that is out of range, filling stops and a message is shown;
                // the frames after it stay zero.
                if (unL[i] < -32768 || 32767 < unL[i] || unR[i] < -32768 || 32767 < unR[i])
                {
                    ErrorMessage("short型で表せないデータです．");
                    return;
                }
                // The cast truncates toward zero, so 1.7 becomes 1.
                SetOutBuffer((short)unL[i], 2 * i);
                SetOutBuffer((short)unR[i], 2 * i + 1);
            }
        }

        /// <summary>
        /// WAVフォーマットを設定する．
        /// </summary>
        /// <param name="fs">出力データのサンプリング周波数</param>
        /// <remarks>
        /// 扱うのはデータ数であって，フレーム数を扱うわけではない．
        /// 8bit = 1byte，16bit = 2byte なのご注意ください．
        /// </remarks>
        private void setWAVEFORMATEX_16S(int fs)
        {
            WAVEFORMATEX fmt;
            fmt.wFormatTag = 1;
            fmt.nChannels = 2;
            fmt.nSamplesPerSec = (uint)fs;
            // 2 channels × 2 bytes gives a block of 4, so at 44100 Hz the rate is 176400 bytes per
            // second.
            fmt.nAvgBytesPerSec = (uint)(4 * fs);
            fmt.nBlockAlign = 4;
            fmt.wBitsPerSample = 16;
            fmt.cbSize = 0;

            // Assigned through the protected setter because the output format field is private to
            // the base class.
            FormatOut = fmt;
        }
    }
}
