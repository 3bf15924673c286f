/*
 * Builds the recording pipeline shared by the Rx recorders. Frames from the Kinect stream are
 * thinned to the configured rate and limited to the configured hours, and a subclass turns them
 * into saved files. Each saved file is then copied to a remote server over scp and can be deleted
 * locally afterwards. StartRecroding wires the three stages together, and when the save stream
 * fails its error handler calls StartRecroding again on the same shared frame stream.
 */
using System;
using System.IO;
using System.Linq;
using System.Reactive.Linq;
using System.Reactive.Concurrency;

using Microsoft.Kinect;
using Tamir.SharpSsh;

namespace KinectDepthRecordSystem
{
    class RxBaseRecorder
    {
        protected RxKinectManager rxKinectManager;
        protected Config _config;

        public RxBaseRecorder(RxKinectManager rkm, Config config)
        {
            rxKinectManager = rkm;
            _config = config;
        }

        IObservable<KinectFrameData> InitRecording()
        {
            // Keeps the first frame of every 30 / FPS frames: FPS 10 keeps one in three, FPS 7
            // rounds down to groups of 4, and an FPS above 30 makes the count zero, which Buffer
            // rejects. A Start later than End lets no frame through, since both bounds must hold
            // within the same day.
            return rxKinectManager.DepthFrameStream
                .Where(dfd => _config.StartHour <= dfd.Timestamp.Hour)
                .Buffer(30 / _config.FPS)
                .Select(x => x[0])
                .Where(dfd => dfd.Timestamp.Hour <= _config.EndHour);
        }

        /// <summary>
        /// Subclasses override this to emit one (directory, file name) tuple per saved archive,
        /// relative to RootDirectory.
        /// </summary>
        protected virtual IObservable<Tuple<string, string>> ProcessRecording(IObservable<KinectFrameData> recordFrameListStream)
        {
            return null;
        }

        void PostRecording(IObservable<Tuple<string, string>> postRecordingDataStream)
        {
            // ObserveOn moves uploads onto the default scheduler, delivering them one at a time
            // and in order, away from the saving threads.
            postRecordingDataStream
                .ObserveOn(Scheduler.Default)
                .Subscribe(tuple => // (Directiry, File)
                {
                    string path = Path.Combine(_config.RootDirectory, tuple.Item1, tuple.Item2);
                    string sendPath = Path.Combine(_config.ServerRootDirectory, tuple.Item1, tuple.Item2);
                    // Remote paths need forward slashes, because Path.Combine on Windows joins
                    // parts with backslashes.
                    sendPath = sendPath.Replace("\\", "/");

                    FileInfo fi = new FileInfo(path);
                    int arcive_size = (int)fi.Length;

                    logger.Info("Send Start");
                    logger.Info("From {0} To {1}@{2}:{3}", path, _config.ServerId, _config.ServerIp, sendPath);
                    logger.Info("Size: {0}", arcive_size);
                    // An upload failure is logged and the local file is kept; later files still go
                    // through this handler.
                    try
                    {
                        scp(_config.ServerIp, _config.ServerId, _config.ServerPassKeyPath, path, sendPath);
                    }
                    catch(Exception e)
                    {
                        logger.Error("Send Faild");
                        logger.Error(e);
                        return;
                    }
                    logger.Info("Send Finish");
                    // 一連の送信作業が正常に完了したもののみ削除
                    if (_config.IsRemoveSendedFile) File.Delete(path);
                },
                e =>
                {
                    // A failed save ends the stream, so recording starts over with new slices.
                    logger.Error("Save Faild");
                    logger.Error(e);
                    StartRecroding();
                });
        }

        public void StartRecroding()
        {
            PostRecording(ProcessRecording(InitRecording()));
        }

        static NLog.Logger logger = NLog.LogManager.GetCurrentClassLogger();

        static void scp(string remoteIp, string remoteId, string passKeyPath, string path, string remotePath)
        {
            // Authenticates with the key file, creates the remote folder, and then uploads one
            // file; the connection is closed in finally whether or not a step throws, and any
            // exception goes on to the caller.
            var scp = new Scp(remoteIp, remoteId);
            try
            {
                // 認証なしでサーバ接続(ssh ユーザ@サーバ)
                scp.AddIdentityFile(passKeyPath);
                scp.Recursive = true;
                scp.Connect();

                // ファイル転送（scp ファイル (ユーザ@ホスト):ファイルパス）
                scp.Mkdir(Path.GetDirectoryName(remotePath).Replace("\\", "/"));
                scp.Put(path, remotePath);
            }
            catch (Exception)
            {
                throw;
            }
            finally
            {
                scp.Close();
            }
            return;
        }

    }
}
