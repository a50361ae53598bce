/*
 * Captures everything written through Console by swapping Console.Out for a synchronized
 * StringWriter, and hands the text to subscribers of ReceiveMessage. The constructor saves the
 * previous writer, installs the new one and starts a BackgroundWorker. The worker polls the shared
 * StringBuilder every Interval milliseconds, drains it under a lock, raises the event and, if
 * Redirect is set, echoes the raw text to the saved writer. Dispose cancels the worker and
 * restores the saved Console.Out.
 */
using System;
using System.IO;
using System.ComponentModel;
using System.Text;
using System.Threading;

namespace AtsPlugin{
    class StdOut{
        /// <summary>標準の標準出力にも出力する</summary>
        public bool Redirect
        {
            // Read by the worker thread on each pass, so a change applies to the next batch.
            get; set;
        }

        // Console.Outを退避
        private TextWriter Console_StdOut { get; set; }

        // Console.Outを置き換えるStringWriterクラス
        private StringWriter Bve_StdOut
        {
            get; set;
        }

        // Console.Outに登録する同期済みのStringWriter
        private TextWriter Bve_StdOut_Sync { get; set; }

        // StringWriterのStringBuilderクラスを退避
        private StringBuilder Bve_StdOut_StringBuilder
        {
            get; set;
        }

        // BackgroundWorkerクラス
        BackgroundWorker bgWorker1 = new BackgroundWorker();

        //StdOutRcvMessageEventHandlerイベントハンドラの登録
        public event StdOutRcvMessageEventHandler ReceiveMessage;

        /// <summary>StdOutRcvMessageEventHandlerのイベント引数</summary>
        public class StdOutRcvMessageEventArgs : System.EventArgs
        {
            /// <summary>受け取った文字列</summary>
            public string Message;
        }

        /// <summary>StdOutRcvMessageEventHandlerのデリゲート</summary>
        /// <param name="sender">イベントを発生させたオブジェクト</param>
        /// <param name="e">StdOutRcvMessageEventHandlerのイベント引数</param>
        public delegate void StdOutRcvMessageEventHandler(object sender, StdOutRcvMessageEventArgs e);

        /// <summary>出力のチェック間隔[mSec]</summary>
        int Interval
        {
            // Private with no other assignment, so polling always waits 10 ms between passes.
            get; set;
        } = 10;

        /// <summary>
        /// 標準出力制御クラスのコンストラクタ
        /// </summary>
        public StdOut(){
            //現在のConsole.Outを退避
            Console_StdOut = Console.Out;

            //新しいStringWriterクラスを生成
            Bve_StdOut = new StringWriter();

            //StringWriterのStringBuilderクラスを取得
            Bve_StdOut_StringBuilder = Bve_StdOut.GetStringBuilder();

            //新しいConsole.Outを登録
            Bve_StdOut_Sync = TextWriter.Synchronized(Bve_StdOut);
            // From here until Dispose, every Console write in the process lands in Bve_StdOut's
            // buffer.
            Console.SetOut(Bve_StdOut_Sync);


            //BackgroundWorkerクラスを取得
            bgWorker1 = new BackgroundWorker();
            //非同期操作をキャンセル可能
            bgWorker1.WorkerSupportsCancellation = true;
            //DoWork・RunWorkerCompletedイベントハンドラを登録
            bgWorker1.DoWork += new DoWorkEventHandler(bgWorker1_DoWork);
            bgWorker1.RunWorkerCompleted += new RunWorkerCompletedEventHandler(bgWorker1_RunWorkerCompleted);
            //非同期操作を開始
            bgWorker1.RunWorkerAsync();
        }

        /// <summary>
        /// 標準出力制御クラスの破棄
        /// </summary>
        public void Dispose() {
            // CancelAsync only sets a flag that the loop sees on its next pass, at most about one
            // Interval later, so the worker may still be running when Console.Out is restored
            // below.
            if (bgWorker1.IsBusy) {
                //非同期操作をキャンセルする
                bgWorker1.CancelAsync();
            }
            bgWorker1.Dispose();
            Console.SetOut(Console_StdOut);
        }

        /// <summary>
        /// 別スレッドで実行するメソッド
        /// </summary>
        /// <param name="sender">イベント発生元のオブジェクト</param>
        /// <param name="e">DoWorkイベントハンドラの引数</param>
        private void bgWorker1_DoWork(object sender, DoWorkEventArgs e)
        {
            //イベント発生元のBackgoundWorkerを取得
            BackgroundWorker worker = sender as BackgroundWorker;

            // Exits only through the cancellation check.
            while(true) {
                //キャンセルされたかどうかの確認
                if (worker.CancellationPending) {
                    // Marks the run as cancelled so that RunWorkerCompleted sees e.Cancelled as
                    // true.
                    e.Cancel = true;
                    break;
                }
                else {
                    //Console文字列があるか
                    if (Bve_StdOut_StringBuilder.Length > 0) {
                        string Buf;
                        // Console writes go through Bve_StdOut_Sync, so locking it keeps them out
                        // between ToString and Remove and no text is lost.
                        lock (Bve_StdOut_Sync) {
                            Buf = Bve_StdOut_StringBuilder.ToString();
                            Bve_StdOut_StringBuilder.Remove(0, Bve_StdOut_StringBuilder.Length);
                        }

                        StdOutRcvMessageEventArgs a = new StdOutRcvMessageEventArgs();
                        // Several writes within one interval arrive as a single message; for
                        // example, "ab\r\n" followed by "cd\n" becomes "abcd".
                        a.Message = Buf.Replace("\n", "").Replace("\r", "");
                        OnReceiveMessage(a);

                        //Console文字列を標準Console.Outへも出力
                        if (Redirect) {
                            // Buf still holds its line breaks, and the echo happens only after the
                            // handlers return.
                            Console_StdOut.Write(Buf);
                        }
                    }

                    //指定時間一時停止
                    System.Threading.Thread.Sleep(Interval);
                }
            }
        }

        /// <summary>
        /// 非同期処理のキャンセル・終了時に呼ばれるメソッド
        /// </summary>
        /// <param name="sender">イベント発生元のオブジェクト</param>
        /// <param name="e">イベントハンドラの引数</param>
        private void bgWorker1_RunWorkerCompleted(object sender, RunWorkerCompletedEventArgs e)
        {
            // Takes no action on any outcome; an exception from DoWork, including one from a
            // ReceiveMessage handler, ends the loop and shows up only as e.Error.
            if( e.Cancelled != true){
                // キャンセルされていなくて
                if( e.Error != null){
                    //エラー発生
                }
            }
        }

        /// <summary>
        ///イベントを発生させるメソッド
        /// </summary>
        /// <param name="e">StdOutRcvMessageEventHandlerのイベント引数</param>
        protected virtual void OnReceiveMessage(StdOutRcvMessageEventArgs e)
        {
            //イベントが登録されているかの確認
            if (ReceiveMessage != null)
            {
                //ReceiveMessageイベントを起動
                ReceiveMessage(this, e);
            }
        }
    }
}
