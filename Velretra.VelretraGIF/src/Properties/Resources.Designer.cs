namespace Velretra.VelretraGIF.Properties {
    /// <summary>
    ///   厳密に型指定されたリソース クラスです。文字列の検索などを行います。
    /// </summary>
    // このクラスは StronglyTypedResourceBuilder クラスが ResGen
    // または Visual Studio のようなツールを使用して自動生成されました。
    // メンバーを追加または削除するには、.ResX ファイルを編集して、/str オプションと共に
    // ResGen を実行し直すか、または VS プロジェクトをビルドし直します。
    [global::System.CodeDom.Compiler.GeneratedCodeAttribute("System.Resources.Tools.StronglyTypedResourceBuilder", "17.0.0.0")]
    [global::System.Diagnostics.DebuggerNonUserCodeAttribute()]
    [global::System.Runtime.CompilerServices.CompilerGeneratedAttribute()]
    public class Resources {
        
        private static global::System.Resources.ResourceManager resourceMan;
        
        private static global::System.Globalization.CultureInfo resourceCulture;
        
        [global::System.Diagnostics.CodeAnalysis.SuppressMessageAttribute("Microsoft.Performance", "CA1811:AvoidUncalledPrivateCode")]
        internal Resources() {
        }
        
        /// <summary>
        ///   このクラスによって使用されているキャッシュされた ResourceManager インスタンスを返します。
        /// </summary>
        [global::System.ComponentModel.EditorBrowsableAttribute(global::System.ComponentModel.EditorBrowsableState.Advanced)]
        public static global::System.Resources.ResourceManager ResourceManager {
            get {
                if (object.ReferenceEquals(resourceMan, null)) {
                    global::System.Resources.ResourceManager temp = new global::System.Resources.ResourceManager("Velretra.VelretraGIF.Properties.Resources", typeof(Resources).Assembly);
                    resourceMan = temp;
                }
                return resourceMan;
            }
        }
        
        /// <summary>
        ///   このリソース クラスを使用して、すべてのリソース ルックアップの現在のスレッドの CurrentUICulture
        ///   プロパティをオーバーライドします。
        /// </summary>
        [global::System.ComponentModel.EditorBrowsableAttribute(global::System.ComponentModel.EditorBrowsableState.Advanced)]
        public static global::System.Globalization.CultureInfo Culture {
            get {
                return resourceCulture;
            }
            set {
                resourceCulture = value;
            }
        }
        
        public static string ContextMenuCaptureGIF {
            get {
                return ResourceManager.GetString("ContextMenuCaptureGIF", resourceCulture);
            }
        }
        
        public static string ContextMenuCaptureGIFWithAudio {
            get {
                return ResourceManager.GetString("ContextMenuCaptureGIFWithAudio", resourceCulture);
            }
        }
        
        public static string ContextMenuCaptureGIFWithMicAudio {
            get {
                return ResourceManager.GetString("ContextMenuCaptureGIFWithMicAudio", resourceCulture);
            }
        }
        
        public static string ContextMenuCaptureGIFWithSystemAudio {
            get {
                return ResourceManager.GetString("ContextMenuCaptureGIFWithSystemAudio", resourceCulture);
            }
        }
        
        public static string ContextMenuCaptureImage {
            get {
                return ResourceManager.GetString("ContextMenuCaptureImage", resourceCulture);
            }
        }
        
        public static string ContextMenuCaptureReplay {
            get {
                return ResourceManager.GetString("ContextMenuCaptureReplay", resourceCulture);
            }
        }
        
        public static string ContextMenuExit {
            get {
                return ResourceManager.GetString("ContextMenuExit", resourceCulture);
            }
        }
        
        public static string ContextMenuSettings {
            get {
                return ResourceManager.GetString("ContextMenuSettings", resourceCulture);
            }
        }
        
        public static string RecorderControlDefaultDeviceSuffix {
            get {
                return ResourceManager.GetString("RecorderControlDefaultDeviceSuffix", resourceCulture);
            }
        }
        
        public static string RecorderControlLabelCameraDevices {
            get {
                return ResourceManager.GetString("RecorderControlLabelCameraDevices", resourceCulture);
            }
        }
        
        public static string RecorderControlLabelCameraPosition {
            get {
                return ResourceManager.GetString("RecorderControlLabelCameraPosition", resourceCulture);
            }
        }
        
        public static string RecorderControlNoDevicesFound {
            get {
                return ResourceManager.GetString("RecorderControlNoDevicesFound", resourceCulture);
            }
        }
        
        public static string RecorderControlPositionMouseFollowing {
            get {
                return ResourceManager.GetString("RecorderControlPositionMouseFollowing", resourceCulture);
            }
        }
        
        public static string RecorderControlPositionRecordingAreaCorner {
            get {
                return ResourceManager.GetString("RecorderControlPositionRecordingAreaCorner", resourceCulture);
            }
        }
        
        public static string RecorderControlTooltipCamera {
            get {
                return ResourceManager.GetString("RecorderControlTooltipCamera", resourceCulture);
            }
        }
        
        public static string RecorderControlTooltipCameraSettings {
            get {
                return ResourceManager.GetString("RecorderControlTooltipCameraSettings", resourceCulture);
            }
        }
        
        public static string RecorderControlTooltipMicAudio {
            get {
                return ResourceManager.GetString("RecorderControlTooltipMicAudio", resourceCulture);
            }
        }
        
        public static string RecorderControlTooltipSettings {
            get {
                return ResourceManager.GetString("RecorderControlTooltipSettings", resourceCulture);
            }
        }
        
        public static string RecorderControlTooltipSystemAudio {
            get {
                return ResourceManager.GetString("RecorderControlTooltipSystemAudio", resourceCulture);
            }
        }
        
        public static string RecorderControlUnsupportedOsVersion {
            get {
                return ResourceManager.GetString("RecorderControlUnsupportedOsVersion", resourceCulture);
            }
        }
        
        public static string ReplayRecordAudioConfirmation {
            get {
                return ResourceManager.GetString("ReplayRecordAudioConfirmation", resourceCulture);
            }
        }
        
        public static string CopyProcessingDetails {
            get {
                return ResourceManager.GetString("CopyProcessingDetails", resourceCulture);
            }
        }
        
        public static string ProcessingDetailsCopied {
            get {
                return ResourceManager.GetString("ProcessingDetailsCopied", resourceCulture);
            }
        }
        
        public static string ProcessingDetailsCopyFailed {
            get {
                return ResourceManager.GetString("ProcessingDetailsCopyFailed", resourceCulture);
            }
        }
        
        public static string CancelVideoProcessing {
            get {
                return ResourceManager.GetString("CancelVideoProcessing", resourceCulture);
            }
        }
        
        public static string CancelVideoProcessingButton {
            get {
                return ResourceManager.GetString("CancelVideoProcessingButton", resourceCulture);
            }
        }
        
        public static string ConfirmCancelVideoProcessing {
            get {
                return ResourceManager.GetString("ConfirmCancelVideoProcessing", resourceCulture);
            }
        }
        
        public static string ConfirmCancelVideoProcessingButton {
            get {
                return ResourceManager.GetString("ConfirmCancelVideoProcessingButton", resourceCulture);
            }
        }
        
        public static string VideoCancellingStatus {
            get {
                return ResourceManager.GetString("VideoCancellingStatus", resourceCulture);
            }
        }
        
        public static string VideoEncodingStatus {
            get {
                return ResourceManager.GetString("VideoEncodingStatus", resourceCulture);
            }
        }
        
        public static string VideoFinalizingStatus {
            get {
                return ResourceManager.GetString("VideoFinalizingStatus", resourceCulture);
            }
        }
        
        public static string VideoPreparingUploadStatus {
            get {
                return ResourceManager.GetString("VideoPreparingUploadStatus", resourceCulture);
            }
        }
        
        public static string VideoUploadingStatus {
            get {
                return ResourceManager.GetString("VideoUploadingStatus", resourceCulture);
            }
        }
        
        public static string VideoUploadSpeedAndRemaining {
            get {
                return ResourceManager.GetString("VideoUploadSpeedAndRemaining", resourceCulture);
            }
        }
        
        public static string VideoWaitingForServerStatus {
            get {
                return ResourceManager.GetString("VideoWaitingForServerStatus", resourceCulture);
            }
        }
        
        public static string VideoUploadFailedStatus {
            get {
                return ResourceManager.GetString("VideoUploadFailedStatus", resourceCulture);
            }
        }
        
        public static string VideoUploadConnectionFailed {
            get {
                return ResourceManager.GetString("VideoUploadConnectionFailed", resourceCulture);
            }
        }
        
        public static string VideoUploadTimedOut {
            get {
                return ResourceManager.GetString("VideoUploadTimedOut", resourceCulture);
            }
        }
        
        public static string VideoUploadRejected {
            get {
                return ResourceManager.GetString("VideoUploadRejected", resourceCulture);
            }
        }
        
        public static string RetryVideoUpload {
            get {
                return ResourceManager.GetString("RetryVideoUpload", resourceCulture);
            }
        }
        
        public static string ExitAfterUploadFailure {
            get {
                return ResourceManager.GetString("ExitAfterUploadFailure", resourceCulture);
            }
        }
        
        public static string VideoUploaded {
            get {
                return ResourceManager.GetString("VideoUploaded", resourceCulture);
            }
        }

        public static string VideoUrlCopiedToClipboard
        {
            get {
                return ResourceManager.GetString("VideoUrlCopiedToClipboard", resourceCulture);
            }
        }

        public static System.Drawing.Bitmap Watermark {
            get {
                object obj = ResourceManager.GetObject("Watermark", resourceCulture);
                return ((System.Drawing.Bitmap)(obj));
            }
        }
    }
}
