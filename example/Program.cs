/*
 * Reads the wave file named by the first argument, prints its length, sampling rate and channel
 * count, and converts it to mono. Two-channel input is also split into left and right, and those
 * two channels become the data written to the second argument; other input writes the mono data.
 * It then plays the loaded sound and then the written one. Exit code 2 means wrong usage, and 1
 * means a read or write failed.
 */
using System;
using Zentelix.WaveformAudio;

namespace WaveformAudioExample
{
    /// <summary>
    /// 使用例．入力 *.wav を読み込んで長さ，サンプリング周波数，チャンネル数を表示し，
    /// モノラルに（ステレオならば左右にも）変換して，モノラルならモノラルのデータを，
    /// ステレオなら左右のデータを出力 *.wav に書き出し，元の音と書き出した音を再生します．
    /// </summary>
    internal static class Program
    {
        private static int Main(string[] args)
        {
            if (args.Length != 2)
            {
                Console.Error.WriteLine("使い方：WaveformAudioExample 入力.wav 出力.wav");
                return 2;
            }

            WaveformAudioEx wave = new WaveformAudioEx();
            if (!wave.Read(args[0])) { return 1; }
            Console.WriteLine("Length: {0}, SamplingFrq: {1} Hz, NumberOfChannels: {2}",
                wave.Length, wave.SamplingFrq, wave.NumberOfChannels);

            // Length counts frames, not samples, so one element per frame suffices for the mono
            // copy and for each stereo channel.
            short[] mono = new short[wave.Length];
            // The conversion must run before GetData, which only hands out converted data.
            wave.ToShortMono();
            wave.GetData(mono);

            if (wave.NumberOfChannels == 2)
            {
                short[] left = new short[wave.Length];
                short[] right = new short[wave.Length];
                wave.ToShortStereo();
                wave.GetData(left, right);
                // Setting the split channels as the data makes Write emit a two-channel file
                // instead of the mono one.
                wave.SetData(left, right, wave.SamplingFrq);
            }
            else
            {
                wave.SetData(mono, wave.SamplingFrq);
            }
            if (!wave.Write(args[1])) { return 1; }
            Console.WriteLine("{0} に書き出しました．", args[1]);

            // Each WaitEndOfPlay blocks until that sound ends, so the two play one after the other
            // and Main returns only after both.
            wave.PlayOriginal();
            wave.WaitEndOfPlay();
            wave.Play();
            wave.WaitEndOfPlay();
            return 0;
        }
    }
}
