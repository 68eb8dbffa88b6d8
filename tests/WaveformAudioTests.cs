/*
 * Tests WaveformAudio and WaveformAudioEx by building *.wav files byte by byte in temp files, then
 * reading, converting, setting, writing and playing them. The tests check both the results and the
 * exact error messages. Errors surface only as message boxes, so a WinForms timer started in the
 * constructor closes every open form and records its text in shown_, in the order shown. xUnit
 * makes a fresh instance per test, whose Dispose stops the timer and deletes every file made
 * through TempFile.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Reflection;
using System.Text;
using System.Windows.Forms;
using Xunit;
using Zentelix.WaveformAudio;

// メッセージボックスはテストのスレッドで開くので，テストは一つずつ実行する．
[assembly: CollectionBehavior(DisableTestParallelization = true)]

namespace Zentelix.WaveformAudio.Tests
{
    /// <summary>
    /// WaveformAudio と WaveformAudioEx の六つの仕事と，メッセージボックスで知らせるエラーのテスト．
    /// </summary>
    /// <remarks>
    /// xvfb-run の下で実行します．タイマーが開いたボックスを閉じて，その文を shown_ に記録します．
    /// </remarks>
    public class WaveformAudioTests : IDisposable
    {
        private readonly List<string> shown_ = new List<string>();
        private readonly List<string> files_ = new List<string>();
        /// <summary>
        /// Polls every 50 ms, so a box opened by the code under test is closed and recorded soon
        /// after it appears.
        /// </summary>
        private readonly Timer closer_ = new Timer { Interval = 50 };

        public WaveformAudioTests()
        {
            // Mono のメッセージボックスは，本文を msgbox_text に持つフォーム．
            closer_.Tick += (sender, e) =>
            {
                // The open forms are copied to an array first because closing a form changes
                // Application.OpenForms during the loop.
                foreach (Form form in Application.OpenForms.Cast<Form>().ToArray())
                {
                    FieldInfo text = form.GetType().GetField("msgbox_text", BindingFlags.NonPublic | BindingFlags.Instance);
                    shown_.Add((string)text.GetValue(form));
                    form.Close();
                }
            };
            closer_.Start();
        }

        public void Dispose()
        {
            closer_.Dispose();
            // Deletes every path TempFile recorded, including files that tests overwrote with
            // Write.
            files_.ForEach(File.Delete);
        }

        // ---- 仕事 1：読み込み ----

        [Fact]
        public void Read_gives_length_rate_and_channels()
        {
            WaveformAudio wave = new WaveformAudio();

            // Six 16-bit samples over two channels are 12 bytes, which is 3 frames, hence Length
            // 3.
            Assert.True(wave.Read(TempFile(Riff(Fmt(2, 16, 22050), Chunk("data", Samples(1, 2, 3, 4, 5, 6))))));

            Assert.Equal(3, wave.Length);
            Assert.Equal(22050, wave.SamplingFrq);
            Assert.Equal(2, wave.NumberOfChannels);
            Assert.Empty(shown_);
        }

        [Fact]
        public void Read_passes_over_other_chunks_and_a_longer_fmt_chunk()
        {
            // Skip(8) drops the id and size of the built fmt chunk, and two extra bytes make an
            // 18-byte body, longer than the usual 16.
            byte[] fmt = Chunk("fmt ", Fmt(1, 16, 8000).Skip(8).Concat(new byte[] { 0, 0 }).ToArray());
            WaveformAudio wave = new WaveformAudio();

            // Chunk adds one pad byte after the odd 3-byte LIST body, so Read has to get past the
            // body, the pad and the longer fmt before it finds data.
            Assert.True(wave.Read(TempFile(Riff(fmt, Chunk("LIST", new byte[] { 1, 2, 3 }), Chunk("data", Samples(7, -7))))));
            wave.ToShortMono();
            short[] mono = new short[2];
            wave.GetData(mono);

            Assert.Equal(new short[] { 7, -7 }, mono);
        }

        /// <summary>
        /// Each case pairs file contents with the one message Read must show; null means no file is
        /// created at all.
        /// </summary>
        public static IEnumerable<object[]> FaultyFiles()
        {
            byte[] fmt = Fmt(1, 16, 8000);
            // A data header that claims 1024 * 1024 + 2 bytes, just over the 1 MB limit, with no
            // body after it.
            byte[] large = Encoding.ASCII.GetBytes("data").Concat(BitConverter.GetBytes(1024 * 1024 + 2)).ToArray();
            // The header declares 8 bytes but only one 2-byte sample follows, so the read of the
            // data runs short.
            byte[] truncated = Encoding.ASCII.GetBytes("data").Concat(BitConverter.GetBytes(8)).Concat(Samples(1)).ToArray();
            yield return new object[] { null, "ファイルのオープンに失敗しました．" };
            yield return new object[] { Encoding.ASCII.GetBytes("not a wave file"), "ウェーブフォームファイルではありません．" };
            // Format tag 3 with 32-bit samples is not PCM.
            yield return new object[] { Riff(Fmt(1, 32, 8000, 3), Chunk("data", new byte[4])), "PCM 以外のデータ形式は扱えません．" };
            yield return new object[] { Riff(Chunk("data", Samples(1))), "fmt チャンクが見つかりません．" };
            yield return new object[] { Riff(fmt), "data チャンクが見つかりません．" };
            yield return new object[] { Riff(fmt, large), "データ数が最大値（1MBytes）以上です．" };
            yield return new object[] { Riff(fmt, truncated), "data チャンク読み取りエラー．" };
        }

        [Theory]
        [MemberData(nameof(FaultyFiles))]
        public void Read_reports_a_faulty_file(byte[] contents, string message)
        {
            string name = contents == null ? Path.Combine(Path.GetTempPath(), Guid.NewGuid() + ".wav") : TempFile(contents);

            // Read must fail and show exactly one message, neither more nor fewer.
            Assert.False(new WaveformAudio(1).Read(name));

            Assert.Equal(new[] { message }, shown_);
        }

        // ---- 仕事 2：モノラルへの変換 ----

        [Fact]
        public void ToShortMono_averages_stereo_and_GetData_gives_short_and_float()
        {
            WaveformAudio wave = new WaveformAudio();
            // The frames pair 1000 with 3000 and then repeat each end of the short range, so
            // averaging must give 2000 and keep -32768 and 32767 intact.
            wave.Read(TempFile(Riff(Fmt(2, 16, 8000), Chunk("data", Samples(1000, 3000, -32768, -32768, 32767, 32767)))));

            wave.ToShortMono();
            short[] mono = new short[3];
            float[] real = new float[3];

            // GetData returns the number of samples it copied, here the 3 frames.
            Assert.Equal(3, wave.GetData(mono));
            Assert.Equal(3, wave.GetData(real));
            Assert.Equal(new short[] { 2000, -32768, 32767 }, mono);
            Assert.Equal(new float[] { 2000, -32768, 32767 }, real);
        }

        [Theory]
        [InlineData(1, 8, new byte[] { 0, 128, 255 }, new short[] { -32768, 0, 32512 })]
        [InlineData(2, 8, new byte[] { 0, 0, 0, 255, 255, 255 }, new short[] { -32768, -128, 32512 })]
        [InlineData(1, 16, new byte[] { 0, 128, 232, 3, 255, 127 }, new short[] { -32768, 1000, 32767 })]
        public void ToShortMono_converts_8_bit_and_mono_data(int channels, int bits, byte[] data, short[] expected)
        {
            WaveformAudio wave = new WaveformAudio();
            wave.Read(TempFile(Riff(Fmt(channels, bits, 8000), Chunk("data", data))));

            wave.ToShortMono();
            short[] mono = new short[expected.Length];
            wave.GetData(mono);

            Assert.Equal(expected, mono);
        }

        // ---- 仕事 3：ステレオの左右への分離 ----

        [Fact]
        public void ToShortStereo_splits_left_and_right()
        {
            WaveformAudioEx wave = new WaveformAudioEx();
            // The interleaved samples 1, -1, 2, -2 are two frames, with left first in each frame.
            wave.Read(TempFile(Riff(Fmt(2, 16, 8000), Chunk("data", Samples(1, -1, 2, -2)))));
            short[] left = new short[2];
            short[] right = new short[2];
            float[] leftReal = new float[2];
            float[] rightReal = new float[2];

            Assert.True(wave.ToShortStereo());
            Assert.Equal(2, wave.GetData(left, right));
            wave.GetData(leftReal, rightReal);

            Assert.Equal(new short[] { 1, 2 }, left);
            Assert.Equal(new short[] { -1, -2 }, right);
            Assert.Equal(new float[] { 1, 2 }, leftReal);
            Assert.Equal(new float[] { -1, -2 }, rightReal);
        }

        [Fact]
        public void ToShortStereo_converts_8_bit_data()
        {
            WaveformAudioEx wave = new WaveformAudioEx();
            // One 8-bit frame: the left byte 0 must become -32768 and the right byte 255 must
            // become 32512.
            wave.Read(TempFile(Riff(Fmt(2, 8, 8000), Chunk("data", new byte[] { 0, 255 }))));
            short[] left = new short[1];
            short[] right = new short[1];

            wave.ToShortStereo();
            wave.GetData(left, right);

            Assert.Equal(new short[] { -32768 }, left);
            Assert.Equal(new short[] { 32512 }, right);
        }

        [Fact]
        public void ToShortStereo_refuses_mono_data()
        {
            WaveformAudioEx wave = new WaveformAudioEx();
            wave.Read(TempFile(Riff(Fmt(1, 16, 8000), Chunk("data", Samples(1)))));

            // The refusal leaves no converted data, so both GetData overloads return 0, and each
            // one shows its own message.
            Assert.False(wave.ToShortStereo());
            Assert.Equal(0, wave.GetData(new short[1], new short[1]));
            Assert.Equal(0, wave.GetData(new float[1], new float[1]));

            Assert.Equal(new[] { "データがステレオではありません．", "変換されたデータが準備されていません．", "変換されたデータが準備されていません．" }, shown_);
        }

        // ---- 仕事 4：モノラルのデータの設定と書き込み ----

        [Fact]
        public void SetData_and_Write_make_a_mono_file_that_reads_back()
        {
            // An existing empty temp file, which Write overwrites.
            string name = TempFile(new byte[0]);
            WaveformAudio wave = new WaveformAudio();
            wave.SetData(new short[] { 100, -200, 300 }, 11025);

            Assert.True(wave.Write(name));

            byte[] written = File.ReadAllBytes(name);
            // The RIFF size at offset 4 must equal the file length minus its 8-byte header.
            Assert.Equal(written.Length - 8, BitConverter.ToInt32(written, 4));
            // The data size field sits just before the last 6 bytes, and 3 samples make 6 bytes.
            Assert.Equal(6, BitConverter.ToInt32(written, written.Length - 10));
            Assert.Equal(Samples(100, -200, 300), written.Skip(written.Length - 6));
            WaveformAudio back = new WaveformAudio();
            Assert.True(back.Read(name));
            Assert.Equal(11025, back.SamplingFrq);
            Assert.Equal(1, back.NumberOfChannels);
            back.ToShortMono();
            short[] mono = new short[3];
            back.GetData(mono);
            Assert.Equal(new short[] { 100, -200, 300 }, mono);
            Assert.Empty(shown_);
        }

        [Fact]
        public void SetData_float_writes_the_samples_it_was_given()
        {
            string mono = TempFile(new byte[0]);
            string stereo = TempFile(new byte[0]);
            WaveformAudioEx wave = new WaveformAudioEx();

            wave.SetData(new float[] { 32767f, -32768f }, 8000);
            Assert.True(wave.Write(mono));
            wave.SetData(new float[] { 1f }, new float[] { -1f }, 8000);
            Assert.True(wave.Write(stereo));

            // The test expects the samples to start at byte 48 of each written file.
            Assert.Equal(Samples(32767, -32768), File.ReadAllBytes(mono).Skip(48));
            Assert.Equal(Samples(1, -1), File.ReadAllBytes(stereo).Skip(48));
        }

        [Fact]
        public void SetData_float_reports_a_value_out_of_the_short_range()
        {
            // 32768 and -32769 are each one past an end of the short range; each call must show
            // one message.
            new WaveformAudio().SetData(new float[] { 0f, 32768f }, 8000);
            new WaveformAudioEx().SetData(new float[] { 0f }, new float[] { -32769f }, 8000);

            Assert.Equal(new[] { "short型で表せないデータです．", "short型で表せないデータです．" }, shown_);
        }

        [Fact]
        public void Write_and_GetData_report_missing_data()
        {
            WaveformAudio wave = new WaveformAudio();
            // Nothing has been read or set yet, so GetData returns 0 and Write fails, with a
            // different message from each.
            Assert.Equal(0, wave.GetData(new float[0]));
            Assert.False(wave.Write(TempFile(new byte[0])));

            wave.SetData(new short[] { 1 }, 8000);
            // A folder with a fresh Guid name does not exist, so opening the file fails.
            Assert.False(wave.Write(Path.Combine(Path.GetTempPath(), Guid.NewGuid().ToString(), "no folder.wav")));

            // An empty data chunk still reads, but converting it yields no data, so GetData
            // returns 0.
            wave.Read(TempFile(Riff(Fmt(1, 16, 8000), Chunk("data", new byte[0]))));
            wave.ToShortMono();
            Assert.Equal(0, wave.GetData(new short[0]));

            Assert.Equal(new[] { "変換されたデータが準備されていません．", "データが準備されていません", "ファイルのオープンに失敗しました．", "変換されたデータが準備されていません．" }, shown_);
        }

        // ---- 仕事 5：ステレオのデータの設定と書き込み ----

        [Fact]
        public void Stereo_SetData_and_Write_make_a_file_that_reads_back()
        {
            string name = TempFile(new byte[0]);
            WaveformAudioEx wave = new WaveformAudioEx();
            wave.SetData(new short[] { 1, 2, 3 }, new short[] { -1, -2, -3 }, 44100);

            Assert.True(wave.Write(name));

            WaveformAudioEx back = new WaveformAudioEx();
            Assert.True(back.Read(name));
            Assert.Equal(3, back.Length);
            Assert.Equal(44100, back.SamplingFrq);
            Assert.Equal(2, back.NumberOfChannels);
            back.ToShortStereo();
            short[] left = new short[3];
            short[] right = new short[3];
            back.GetData(left, right);
            Assert.Equal(new short[] { 1, 2, 3 }, left);
            Assert.Equal(new short[] { -1, -2, -3 }, right);
            Assert.Empty(shown_);
        }

        // ---- 仕事 6：再生 ----

        [Fact]
        public void PlayOriginal_and_Play_play_the_loaded_and_the_set_sound()
        {
            string played = TempFile(new byte[0]);
            // The test expects every played sample to be appended to the file named by
            // WAVEOUT_FILE, and the finally block clears the variable again.
            Environment.SetEnvironmentVariable("WAVEOUT_FILE", played);
            try
            {
                WaveformAudioEx wave = new WaveformAudioEx();
                wave.Read(TempFile(Riff(Fmt(2, 16, 8000), Chunk("data", Samples(5, 6, 7, 8)))));
                // 800 samples last 0.1 s at 8000 Hz and 1 s at 800 Hz.
                short[] longer = Enumerable.Range(0, 800).Select(i => (short)i).ToArray();
                wave.SetData(longer, 8000);

                // 0.1 秒の再生中にごみ集めでオブジェクトが動いても，デバイスは同じバッファとヘッダを使う．
                Assert.True(wave.Play());
                GC.Collect();
                wave.WaitEndOfPlay();
                Assert.False(wave.IsPlay);
                // 元の音は，設定したデータより短くても元の長さだけ再生する．
                Assert.True(wave.PlayOriginal());
                wave.WaitEndOfPlay();
                // 1 秒の音を止めると，再生されない．
                wave.SetData(longer, longer, 800);
                Assert.True(wave.Play());
                wave.ResetPlay();
                Assert.False(wave.IsPlay);

                // Only the 800 set samples and then the 4 original samples may appear; the sound
                // stopped by ResetPlay must add nothing.
                Assert.Equal(Samples(longer).Concat(Samples(5, 6, 7, 8)), File.ReadAllBytes(played));
                Assert.Empty(shown_);
            }
            finally
            {
                Environment.SetEnvironmentVariable("WAVEOUT_FILE", null);
            }
        }

        [Fact]
        public void PlayOriginal_after_a_non_PCM_read_reports_it()
        {
            WaveformAudio wave = new WaveformAudio();
            // Read already shows the non-PCM message once.
            wave.Read(TempFile(Riff(Fmt(1, 32, 8000, 3), Chunk("data", new byte[4]))));

            // PlayOriginal fails on that data and shows the same message a second time.
            Assert.False(wave.PlayOriginal());

            Assert.Equal(new[] { "PCM 以外のデータ形式は扱えません．", "PCM 以外のデータ形式は扱えません．" }, shown_);
        }

        [Fact]
        public void Play_without_SetData_reports_it_and_WaitEndOfPlay_returns()
        {
            WaveformAudio wave = new WaveformAudio();
            wave.Read(TempFile(Riff(Fmt(1, 16, 8000), Chunk("data", Samples(1, 2)))));
            wave.ToShortMono();

            // Data was converted but never set, so Play fails, and WaitEndOfPlay must then return
            // instead of waiting.
            Assert.False(wave.Play());
            wave.WaitEndOfPlay();

            Assert.Equal(new[] { "ウェーブヘッダの初期化に失敗しました．" }, shown_);
        }

        // ---- テスト用の *.wav をバイト単位で作る ----

        private string TempFile(byte[] contents)
        {
            // GetTempFileName creates the file, so even an empty one exists; recording it lets
            // Dispose delete it.
            string name = Path.GetTempFileName();
            files_.Add(name);
            File.WriteAllBytes(name, contents);
            return name;
        }

        private static byte[] Chunk(string id, byte[] body)
        {
            // An odd body gets one zero pad byte, while the size field keeps the unpadded length:
            // a 3-byte body has size 3 and takes 4 bytes.
            byte[] pad = new byte[body.Length % 2];
            return Encoding.ASCII.GetBytes(id).Concat(BitConverter.GetBytes(body.Length)).Concat(body).Concat(pad).ToArray();
        }

        private static byte[] Riff(params byte[][] chunks)
        {
            // The RIFF size so counts "WAVE" and every chunk with its header and pad.
            return Chunk("RIFF", Encoding.ASCII.GetBytes("WAVE").Concat(chunks.SelectMany(chunk => chunk)).ToArray());
        }

        private static byte[] Fmt(int channels, int bits, int rate, short tag = 1)
        {
            // Block align is the bytes per frame, e.g. 2 channels * 16 bits / 8 = 4, and the byte
            // rate is then 8000 * 4 = 32000.
            short align = (short)(channels * bits / 8);
            byte[][] fields =
            {
                BitConverter.GetBytes(tag), BitConverter.GetBytes((short)channels), BitConverter.GetBytes(rate),
                BitConverter.GetBytes(rate * align), BitConverter.GetBytes(align), BitConverter.GetBytes((short)bits),
            };
            // The fields make the 16-byte body: tag, channels, rate, byte rate, align, bits.
            return Chunk("fmt ", fields.SelectMany(field => field).ToArray());
        }

        private static byte[] Samples(params short[] samples)
        {
            // Each sample becomes 2 bytes in BitConverter's order, the same as the data chunks and
            // written files compared against.
            return samples.SelectMany(sample => BitConverter.GetBytes(sample)).ToArray();
        }
    }
}
