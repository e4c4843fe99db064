/*
 * Detects DTMF keypad tones and shows them as characters in a text box. The tones can come from a
 * chosen WAVE file, a capture device, or a loopback of what the speakers play. A file is decoded
 * synchronously on the UI thread. Live capture runs a worker method through a delegate's
 * BeginInvoke; the worker polls the play button's checked state to know when to stop, and its
 * completion callback restores the toolbar. The methodRunning flag is shared by the UI thread and
 * the worker, and detected keys reach the text box only through Invoke.
 */
using DtmfDetection;
using DtmfDetection.NAudio;
using NAudio.CoreAudioApi;
using NAudio.Wave;
using System;
using System.Collections.Generic;
using System.Text;
using System.Threading;
using System.Windows.Forms;

namespace DtmfDetector
{
    public class FrmMain : Form
    {
        /// <summary>
        /// True from the moment a live detection starts until its completion callback has finished
        /// resetting the UI; the play and closing handlers read it to tell whether a worker is
        /// still alive.
        /// </summary>
        private bool methodRunning = false;
        /// <summary>
        /// Chooses whether a key is appended when its tone starts (up) or when it stops (dn); while
        /// unassigned it holds up, the enum's zero value.
        /// </summary>
        private SwitchType switchType;
        /// <summary>
        /// キーの起動/停止時の動作を定義した列挙型
        /// </summary>
        private enum SwitchType
        {
            /// <summary>
            /// キーの起動時の動作
            /// </summary>
            up = 0,
            /// <summary>
            /// キーの停止時の動作
            /// </summary>
            dn = 1,
        }
        /// <summary>
        /// PhoneKeyを文字型に変化する辞書
        /// </summary>
        Dictionary<PhoneKey, Char> keyDictionary = new Dictionary<PhoneKey, char>()
        {
            { PhoneKey.Zero, '0' },
            { PhoneKey.One, '1' },
            { PhoneKey.Two, '2' },
            { PhoneKey.Three, '3' },
            { PhoneKey.Four, '4' },
            { PhoneKey.Five, '5' },
            { PhoneKey.Six, '6' },
            { PhoneKey.Seven, '7' },
            { PhoneKey.Eight, '8' },
            { PhoneKey.Nine, '9' },
            { PhoneKey.Star, '*' },
            { PhoneKey.Hash, '#' },
            { PhoneKey.A, 'A' },
            { PhoneKey.B, 'B' },
            { PhoneKey.C, 'C' },
            { PhoneKey.D, 'D' },
        };
        public FrmMain()
        {
            InitializeComponent();
        }

        /// <summary>
        /// フォームが閉じられた場合
        /// </summary>
        /// <param name="sender">起動オブジェクト</param>
        /// <param name="e">閉じる際のイベントハンドラ</param>
        private void FrmMain_FormClosing(object sender, FormClosingEventArgs e)
        {
            // 解析中はフォームから切り離さず、トーン検出タスクをキャンセルする
            if (tsbPlay.Checked) tsbPlay.Checked = false;
            // Unchecking play makes the worker loop exit on its next poll. Pumping messages here
            // lets the worker's Invoke calls run, since they would otherwise wait forever on a
            // blocked UI thread.
            while (methodRunning)
            {
                Thread.Sleep(100);
                Application.DoEvents();
            }
        }

        /// <summary>
        /// WAVE選択ボタンがクリックされた場合
        /// </summary>
        /// <param name="sender">起動オブジェクト</param>
        /// <param name="e">クリックイベントハンドラ</param>
        private void tsbWav_Click(object sender, EventArgs e)
        {
            if (ofdWav.ShowDialog() == DialogResult.Cancel) return;
            try
            {
                DetectWav(ofdWav.FileName);
            }
            catch (Exception ex)
            {
                MessageBox.Show(ex.Message, Text, MessageBoxButtons.OK, MessageBoxIcon.Error);
            }
        }
        /// <summary>
        /// マイクボタンがクリックされた場合
        /// </summary>
        /// <param name="sender">ボタンオブジェクト</param>
        /// <param name="e">クリックイベントハンドラ</param>
        private void tsbMic_Click(object sender, EventArgs e)
        {
            // The mic and speaker buttons behave as a radio pair: clicking the already checked one
            // does nothing, and clicking the other swaps which one is checked.
            if (tsbMic.Checked) return;
            tsbSpeaker.Checked = false;
            tsbMic.Checked = true;
        }

        private void tsbSpeaker_Click(object sender, EventArgs e)
        {
            if (tsbSpeaker.Checked) return;
            tsbMic.Checked = false;
            tsbSpeaker.Checked = true;
        }

        private void tsbPlay_Click(object sender, EventArgs e)
        {
            // The assignment toggles the button and tests the new state in one step: checked means
            // start or resume, unchecked means pause.
            if (tsbPlay.Checked = !tsbPlay.Checked)
            {
                tsbPlay.Image = Properties.Resources.pause;
                //停止前の検出が続いていれば、そのまま続けさせる
                if (methodRunning) return;
                if (tsbMic.Checked) DetectInput();
                if (tsbSpeaker.Checked) DetectOutput();
            }
            else
            {
                tsbPlay.Image = Properties.Resources.play;
            }
        }

        /// <summary>
        /// WAVEファイルからトーンを検出
        /// </summary>
        /// <param name="wav">WAVEファイル</param>
        public void DetectWav(String wav)
        {
            StringBuilder builder = new StringBuilder();
            // The using block disposes the reader even when decoding throws; tsbWav_Click shows
            // that exception in a message box.
            using (WaveFileReader waveFile = new WaveFileReader(wav)) //ファイルストリームを開く
            {
                //トーンを取り出してリストに格納していく
                foreach (DtmfOccurence tone in waveFile.DtmfTones(true)) builder.Append(KeyToChar(tone.DtmfTone.Key));
            }
            // Replaces, rather than appends to, any text from earlier detections; a file with no
            // tones leaves the box empty.
            txtDetect.Text = builder.ToString();
        }

        public void DetectOutput()
        {
            DetectDelegate detectDelegate = new DetectDelegate(DetectOutputAsync);
            //解析中状態の表示
            methodRunning = true;
            // Source and file buttons stay disabled while the worker runs, so only play/pause can
            // change state.
            tsbMic.Enabled = tsbSpeaker.Enabled = tsbWav.Enabled = false;
            tslStatus.Text = "Listening to speaker";
            // BeginInvoke runs DetectOutputAsync on a pool thread; this callback runs on that
            // thread after it returns.
            detectDelegate.BeginInvoke(ar =>
                {
                    Exception error = null;
                    try
                    {
                        // EndInvoke rethrows any exception raised inside the worker, so it can be
                        // reported on the UI thread.
                        detectDelegate.EndInvoke(ar);
                    }
                    catch (Exception ex)
                    {
                        error = ex;
                    }
                    // The UI is only touched while the form still exists; methodRunning is cleared
                    // last in either case, which releases the wait loop in FrmMain_FormClosing.
                    if (ar.IsCompleted && !IsDisposed)
                    {
                        Invoke(new MethodInvoker(() =>
                        {
                            tsbMic.Enabled = tsbSpeaker.Enabled = tsbWav.Enabled = true;
                            tslStatus.Text = "Stand-by";
                            tsbPlay.Checked = false;
                            tsbPlay.Image = Properties.Resources.play;
                            if (error != null) MessageBox.Show(error.Message, Text, MessageBoxButtons.OK, MessageBoxIcon.Error);
                        }));
                    }
                    methodRunning = false;
                }, null);
        }

        private void DetectOutputAsync()
        {
            // Loopback capture records whatever the default output device is playing, in shared
            // mode.
            using (WasapiLoopbackCapture waveIn = new WasapiLoopbackCapture() { ShareMode = AudioClientShareMode.Shared })
            {
                LiveAudioDtmfAnalyzer analyzer = new LiveAudioDtmfAnalyzer(waveIn, true);
                if (switchType == SwitchType.up)
                {
                    analyzer.DtmfToneStarted += start =>
                    {
                        // Each detected key is marshalled to the UI thread and appended; a key
                        // missing from keyDictionary would throw here, unlike KeyToChar.
                        Invoke(new MethodInvoker(() => txtDetect.Text += keyDictionary[start.DtmfTone.Key].ToString()));
                    };
                }
                else
                {
                    analyzer.DtmfToneStopped += end =>
                    {
                        Invoke(new MethodInvoker(() => txtDetect.Text += keyDictionary[end.DtmfTone.Key].ToString()));
                    };
                }
                //検出開始
                analyzer.StartCapturing();
                //停止操作があるまで延々と検出を続ける
                bool analyzerEnable = true;
                while (analyzerEnable)
                {
                    // Polls every 300 ms, so after pause is clicked capture stops within about 300
                    // ms plus the time Invoke takes.
                    Thread.Sleep(300);
                    if (IsDisposed) return;
                    try
                    {
                        // Checked is read on the UI thread through Invoke. If the form is being
                        // torn down, Invoke throws and the worker returns, and the using block
                        // still disposes the capture.
                        Invoke(new MethodInvoker(() => analyzerEnable = tsbPlay.Checked));
                    }
                    catch
                    {
                        return;
                    }
                }
                //検出終了
                analyzer.StopCapturing();
            }
        }

        /// <summary>
        /// マイク/オーディオラインからの音声取り込み
        /// </summary>
        public void DetectInput()
        {
            //解析中状態の表示
            methodRunning = true;
            // Mirrors DetectOutput but starts DetectInputAsync and shows the Japanese status
            // texts.
            DetectDelegate detectDelegate = new DetectDelegate(DetectInputAsync);
            tsbMic.Enabled = tsbSpeaker.Enabled = tsbWav.Enabled = false;
            tslStatus.Text = "解析中";
            detectDelegate.BeginInvoke(ar =>
            {
                Exception error = null;
                try
                {
                    detectDelegate.EndInvoke(ar);
                }
                catch (Exception ex)
                {
                    error = ex;
                }
                if (ar.IsCompleted && !IsDisposed)
                {
                    Invoke(new MethodInvoker(() =>
                    {
                        tsbMic.Enabled = tsbSpeaker.Enabled = tsbWav.Enabled = true;
                        tslStatus.Text = "待機中";
                        tsbPlay.Checked = false;
                        tsbPlay.Image = Properties.Resources.play;
                        if (error != null) MessageBox.Show(error.Message, Text, MessageBoxButtons.OK, MessageBoxIcon.Error);
                    }));
                }
                methodRunning = false;
            }, null);
        }

        /// <summary>
        /// マイク/オーディオラインからの音声取り込みを別タスクに分離(非同期実行用)
        /// </summary>
        public void DetectInputAsync()
        {
            // Opens the default input device at 8000 samples per second, 32 bits per sample, mono.
            using (WaveInEvent waveIn = new WaveInEvent { WaveFormat = new WaveFormat(8000, 32, 1) }) //デバイスを開く
            {
                LiveAudioDtmfAnalyzer analyzer = new LiveAudioDtmfAnalyzer(waveIn, false);
                if (switchType == SwitchType.up)
                {
                    //開始時にメソッドが呼び出されるよう設定
                    analyzer.DtmfToneStarted += start =>
                    {
                        Invoke(new MethodInvoker(() => txtDetect.Text += keyDictionary[start.DtmfTone.Key].ToString()));
                    };
                }
                else
                {
                    //終了時にメソッドが呼び出されるように設定
                    analyzer.DtmfToneStopped += end =>
                    {
                        Invoke(new MethodInvoker(() => txtDetect.Text += keyDictionary[end.DtmfTone.Key].ToString()));
                    };
                }
                //検出開始
                analyzer.StartCapturing();
                //停止操作があるまで延々と検出を続ける
                bool analyzerEnable = true;
                while (analyzerEnable)
                {
                    // Polls once a second, so pausing can take up to about one second to stop the
                    // microphone capture.
                    Thread.Sleep(1000);
                    if (IsDisposed) return;
                    try
                    {
                        Invoke(new MethodInvoker(() => analyzerEnable = tsbPlay.Checked));
                    }
                    catch
                    {
                        return;
                    }
                }
                //検出終了
                analyzer.StopCapturing();
            }
        }

        /// <summary>
        /// Used for file results. Known keys map through keyDictionary, and any other key falls
        /// back to the first character of its enum name.
        /// </summary>
        private Char KeyToChar(PhoneKey key)
        {
            Char keyChar;
            if (keyDictionary.ContainsKey(key)) keyChar = keyDictionary[key];
            else keyChar = key.ToString()[0];
            return keyChar;
        }

        #region Windowsフォーム デザイナによって生成されたコード

        /// <summary>
        /// Disposes the designer component container before the base form's own disposal.
        /// </summary>
        protected override void Dispose(bool disposing)
        {
            if (disposing && (components != null))
            {
                components.Dispose();
            }
            base.Dispose(disposing);
        }

        /// <summary>
        /// デザイナー サポートに必要なメソッドです。このメソッドの内容を
        /// コード エディターで変更しないでください。
        /// </summary>
        private void InitializeComponent()
        {
            System.ComponentModel.ComponentResourceManager resources = new System.ComponentModel.ComponentResourceManager(typeof(FrmMain));
            this.toolStrip1 = new System.Windows.Forms.ToolStrip();
            this.tsbWav = new System.Windows.Forms.ToolStripButton();
            this.toolStripLabel1 = new System.Windows.Forms.ToolStripLabel();
            this.tsbMic = new System.Windows.Forms.ToolStripButton();
            this.tsbSpeaker = new System.Windows.Forms.ToolStripButton();
            this.toolStripSeparator1 = new System.Windows.Forms.ToolStripSeparator();
            this.tsbPlay = new System.Windows.Forms.ToolStripButton();
            this.tslStatus = new System.Windows.Forms.ToolStripLabel();
            this.txtDetect = new System.Windows.Forms.TextBox();
            this.ofdWav = new System.Windows.Forms.OpenFileDialog();
            this.toolStrip1.SuspendLayout();
            this.SuspendLayout();
            // 
            // toolStrip1
            // 
            this.toolStrip1.BackColor = System.Drawing.Color.Lavender;
            this.toolStrip1.GripStyle = System.Windows.Forms.ToolStripGripStyle.Hidden;
            this.toolStrip1.ImageScalingSize = new System.Drawing.Size(36, 36);
            this.toolStrip1.Items.AddRange(new System.Windows.Forms.ToolStripItem[] {
            this.tsbWav,
            this.toolStripLabel1,
            this.tsbMic,
            this.tsbSpeaker,
            this.toolStripSeparator1,
            this.tsbPlay,
            this.tslStatus});
            this.toolStrip1.Location = new System.Drawing.Point(0, 0);
            this.toolStrip1.Name = "toolStrip1";
            this.toolStrip1.Padding = new System.Windows.Forms.Padding(2);
            this.toolStrip1.Size = new System.Drawing.Size(404, 43);
            this.toolStrip1.TabIndex = 0;
            this.toolStrip1.Text = "toolStrip1";
            // 
            // tsbWav
            // 
            this.tsbWav.AutoSize = false;
            this.tsbWav.DisplayStyle = System.Windows.Forms.ToolStripItemDisplayStyle.Image;
            this.tsbWav.Image = global::DtmfDetector.Properties.Resources.wav;
            this.tsbWav.ImageScaling = System.Windows.Forms.ToolStripItemImageScaling.None;
            this.tsbWav.ImageTransparentColor = System.Drawing.Color.Magenta;
            this.tsbWav.Name = "tsbWav";
            this.tsbWav.Size = new System.Drawing.Size(36, 36);
            this.tsbWav.Text = "ファイル読込";
            this.tsbWav.Click += new System.EventHandler(this.tsbWav_Click);
            // 
            // toolStripLabel1
            // 
            this.toolStripLabel1.AutoSize = false;
            this.toolStripLabel1.Name = "toolStripLabel1";
            this.toolStripLabel1.Size = new System.Drawing.Size(20, 36);
            // 
            // tsbMic
            // 
            this.tsbMic.AutoSize = false;
            this.tsbMic.Checked = true;
            this.tsbMic.CheckState = System.Windows.Forms.CheckState.Checked;
            this.tsbMic.DisplayStyle = System.Windows.Forms.ToolStripItemDisplayStyle.Image;
            this.tsbMic.Image = global::DtmfDetector.Properties.Resources.mic;
            this.tsbMic.ImageScaling = System.Windows.Forms.ToolStripItemImageScaling.None;
            this.tsbMic.ImageTransparentColor = System.Drawing.Color.Magenta;
            this.tsbMic.Name = "tsbMic";
            this.tsbMic.Size = new System.Drawing.Size(36, 36);
            this.tsbMic.Text = "マイク";
            this.tsbMic.Click += new System.EventHandler(this.tsbMic_Click);
            // 
            // tsbSpeaker
            // 
            this.tsbSpeaker.DisplayStyle = System.Windows.Forms.ToolStripItemDisplayStyle.Image;
            this.tsbSpeaker.Image = global::DtmfDetector.Properties.Resources.speaker;
            this.tsbSpeaker.ImageScaling = System.Windows.Forms.ToolStripItemImageScaling.None;
            this.tsbSpeaker.ImageTransparentColor = System.Drawing.Color.Magenta;
            this.tsbSpeaker.Name = "tsbSpeaker";
            this.tsbSpeaker.Size = new System.Drawing.Size(36, 36);
            this.tsbSpeaker.Text = "スピーカー";
            this.tsbSpeaker.Click += new System.EventHandler(this.tsbSpeaker_Click);
            // 
            // toolStripSeparator1
            // 
            this.toolStripSeparator1.AutoSize = false;
            this.toolStripSeparator1.Name = "toolStripSeparator1";
            this.toolStripSeparator1.Size = new System.Drawing.Size(20, 39);
            // 
            // tsbPlay
            // 
            this.tsbPlay.DisplayStyle = System.Windows.Forms.ToolStripItemDisplayStyle.Image;
            this.tsbPlay.Image = global::DtmfDetector.Properties.Resources.play;
            this.tsbPlay.ImageScaling = System.Windows.Forms.ToolStripItemImageScaling.None;
            this.tsbPlay.ImageTransparentColor = System.Drawing.Color.Magenta;
            this.tsbPlay.Name = "tsbPlay";
            this.tsbPlay.Size = new System.Drawing.Size(36, 36);
            this.tsbPlay.Text = "開始";
            this.tsbPlay.Click += new System.EventHandler(this.tsbPlay_Click);
            // 
            // tslStatus
            // 
            this.tslStatus.Name = "tslStatus";
            this.tslStatus.Padding = new System.Windows.Forms.Padding(20, 0, 0, 0);
            this.tslStatus.Size = new System.Drawing.Size(63, 36);
            this.tslStatus.Text = "待機中";
            // 
            // txtDetect
            // 
            this.txtDetect.BorderStyle = System.Windows.Forms.BorderStyle.None;
            this.txtDetect.Dock = System.Windows.Forms.DockStyle.Fill;
            this.txtDetect.Font = new System.Drawing.Font("Meiryo UI", 14.25F, System.Drawing.FontStyle.Regular, System.Drawing.GraphicsUnit.Point, ((byte)(128)));
            this.txtDetect.Location = new System.Drawing.Point(0, 43);
            this.txtDetect.Multiline = true;
            this.txtDetect.Name = "txtDetect";
            this.txtDetect.Size = new System.Drawing.Size(404, 218);
            this.txtDetect.TabIndex = 1;
            // 
            // ofdWav
            // 
            this.ofdWav.DefaultExt = "wav";
            this.ofdWav.FileName = "Detect DTM tone from WAV File";
            this.ofdWav.Filter = "WAVE (*.wav)|*.wav|All Files (*.*)|*.*";
            // 
            // FrmMain
            // 
            this.AutoScaleDimensions = new System.Drawing.SizeF(6F, 12F);
            this.AutoScaleMode = System.Windows.Forms.AutoScaleMode.Font;
            this.BackColor = System.Drawing.Color.White;
            this.ClientSize = new System.Drawing.Size(404, 261);
            this.Controls.Add(this.txtDetect);
            this.Controls.Add(this.toolStrip1);
            this.Icon = ((System.Drawing.Icon)(resources.GetObject("$this.Icon")));
            this.Name = "FrmMain";
            this.Text = "DTMF Detector";
            this.FormClosing += new System.Windows.Forms.FormClosingEventHandler(this.FrmMain_FormClosing);
            this.toolStrip1.ResumeLayout(false);
            this.toolStrip1.PerformLayout();
            this.ResumeLayout(false);
            this.PerformLayout();

        }

        #endregion

        /// <summary>
        /// Parameterless signature that lets both async worker methods be started with BeginInvoke
        /// and finished with EndInvoke.
        /// </summary>
        private delegate void DetectDelegate();

        private System.ComponentModel.IContainer components;
        private System.Windows.Forms.ToolStrip toolStrip1;
        private System.Windows.Forms.ToolStripButton tsbMic;
        private System.Windows.Forms.ToolStripButton tsbSpeaker;
        private System.Windows.Forms.ToolStripButton tsbPlay;
        /// <summary>
        /// Multiline text box filling the area under the toolbar; every detection path writes its
        /// results here.
        /// </summary>
        private System.Windows.Forms.TextBox txtDetect;
        private System.Windows.Forms.ToolStripButton tsbWav;
        private System.Windows.Forms.ToolStripLabel toolStripLabel1;
        private System.Windows.Forms.ToolStripSeparator toolStripSeparator1;
        private System.Windows.Forms.OpenFileDialog ofdWav;
        private ToolStripLabel tslStatus;
    }
}
