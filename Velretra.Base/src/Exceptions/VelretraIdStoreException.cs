using System;
using System.Runtime.Serialization;

namespace Velretra.Base.Exceptions
{
    /// <summary>
    /// VelretraId の読み書きに失敗した場合の例外です。
    /// </summary>
    [Serializable()]
    public class VelretraIdStoreException : System.Exception
    {
        /// <summary>
        /// VelretraId が保存され得る親ディレクトリの絶対パスです。
        /// </summary>
        public string SaveDirectory { get; private set; }

        /// <summary>
        /// 低レイヤの例外を原因として VelretraId の読み書き失敗を表す例外を作成します。
        /// </summary>
        /// <param name="operation">"load" または "save"</param>
        /// <param name="relativePath">%APPDATA%\Velretra からの相対パス</param>
        /// <param name="saveDirectory">VelretraId が保存され得る親ディレクトリの絶対パス</param>
        /// <param name="cause">原因例外</param>
        public VelretraIdStoreException(String operation, String relativePath, String saveDirectory, Exception cause)
            : this(operation, relativePath, saveDirectory, $"{cause.GetType().Name} (HResult=0x{cause.HResult:X8})")
        {
        }

        /// <summary>
        /// 失敗の理由を文字列で指定して VelretraId の読み書き失敗を表す例外を作成します。
        /// </summary>
        /// <param name="operation">"load" または "save"</param>
        /// <param name="relativePath">%APPDATA%\Velretra からの相対パス</param>
        /// <param name="saveDirectory">VelretraId が保存され得る親ディレクトリの絶対パス</param>
        /// <param name="reason">失敗の理由</param>
        public VelretraIdStoreException(String operation, String relativePath, String saveDirectory, String reason)
            : base($"Failed to {operation} %APPDATA%\\Velretra\\{relativePath}: {reason}")
        {
            this.SaveDirectory = saveDirectory;
        }

        /// <summary>
        /// シリアライズされたデータから新しいインスタンスを初期化します。
        /// </summary>
        /// <param name="info">シリアル化オブジェクトのストリームを汲み出すために使用されるメソッド go にシリアル化されたオブジェクト情報を保持する <see cref="SerializationInfo"/>。</param>
        /// <param name="context">転送されるストリームに関するコンテキスト情報を含む <see cref="StreamingContext"/>。</param>
        protected VelretraIdStoreException(SerializationInfo info, StreamingContext context) : base(info, context)
        {
            // The key must stay "SaveDirectory" to match GetObjectData.
            this.SaveDirectory = info.GetString("SaveDirectory");
        }

        /// <summary>
        /// シリアル化情報で、ターゲットのオブジェクトに関する情報を設定します。
        /// </summary>
        /// <param name="info">オブジェクトに関するシリアル化された情報を保持する <see cref="SerializationInfo"/> オブジェクト。</param>
        /// <param name="context">シリアル化されるデータの取り出し元または格納先を記述する <see cref="StreamingContext"/>。</param>
        public override void GetObjectData(SerializationInfo info, StreamingContext context)
        {
            base.GetObjectData(info, context);

            info.AddValue("SaveDirectory", this.SaveDirectory);
        }
    }
}
