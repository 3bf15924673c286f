/*
 * Reads the config path from the second argument, starts the Kinect stream and a zip recorder, and
 * then logs process memory every second along with a rolling 60-second average. The main thread
 * spins forever to keep the process alive.
 */
using System;
using System.Diagnostics;
using System.Linq;
using System.Reactive.Linq;
using System.Windows;

namespace KinectDepthRecordSystem
{
    class Program
    {
        static NLog.Logger logger = NLog.LogManager.GetCurrentClassLogger();

        static void Main(string[] args)
        {
            // Expects the form -c path; only the argument count is checked, not the flag, and
            // args[1] is taken as the path.
            if(args.Length <= 1)
            {
                Console.WriteLine("Please set config file path.");
                Console.WriteLine("[this] -c [config file path]");
                return;
            }
            else
            {
                // チルダは使えないので注意
                string path = args[1];

                RxKinectManager rkm = null;
                
                // コンフィグファイルを読み込み
                Config config = new Config(path);
                
                // Kinectの初期化
                rkm = new RxKinectManager();

                RxSimpleRecorder recoder = new RxSimpleRecorder(rkm, config);
                recoder.StartRecroding();

                Process process = Process.GetCurrentProcess();
                var gcMemory = Observable
                    .Interval(TimeSpan.FromSeconds(1))
                    .Select(_ =>
                    {
                        process.Refresh();
                        return process.WorkingSet64 / 1000.0 / 1000.0;
                    });

                // Sliding sum: StartWith puts 60 zeros ahead of the second reading stream, so each
                // step adds the new reading and subtracts the one from 60 seconds earlier;
                // Skip(60) drops the warm-up values while zeros are still in the window, and
                // dividing by 60 gives the average.
                gcMemory
                    .Zip(gcMemory.StartWith(Enumerable.Repeat(0.0, 60)), (l, r) => Tuple.Create(r, l))
                    .Scan(0.0, (ago, next) => ago - next.Item1 + next.Item2)
                    .Skip(60)
                    .Zip(gcMemory, (l, r) => Tuple.Create(l, r))
                    .Subscribe((memoryTuple) =>
                    {
                        logger.Info("物理メモリ使用量現在: {0}MB", memoryTuple.Item2);
                        logger.Info("物理メモリ使用量平均: {0}MB", memoryTuple.Item1 / 60);
                    });
                
            }
            while (true) { }
        }
    }
}
