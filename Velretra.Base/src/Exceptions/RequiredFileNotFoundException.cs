/*
 * Exception carrying the path of a file that had to exist; the path goes into both the message and
 * the FilePath property, and it round-trips through serialization data under the "FilePath" key.
 */
using System;
using System.Runtime.Serialization;

namespace Velretra.Base.Exceptions
{
    /// <summary>
    /// 必須なファイルが見つからない場合に使用する例外クラス
    /// </summary>
    [Serializable()]
    public class RequiredFileNotFoundException : Exception
    {
        public string FilePath
        {
            get;
            private set;
        }

        /// <summary>
        /// The message is built from the raw argument, so a null path yields "File not found : "
        /// with nothing after it.
        /// </summary>
        public RequiredFileNotFoundException(string filePath) : base($"File not found : {filePath}")
        {
            this.FilePath = filePath;
        }

        /// <summary>
        /// シリアライズされたデータから新しいインスタンスを初期化します。
        /// </summary>
        /// <param name="info">シリアル化オブジェクトのストリームを汲み出すために使用されるメソッド go にシリアル化されたオブジェクト情報を保持する <see cref="SerializationInfo"/>。</param>
        /// <param name="context">転送されるストリームに関するコンテキスト情報を含む <see cref="StreamingContext"/>。</param>
        protected RequiredFileNotFoundException(SerializationInfo info, StreamingContext context) : base(info, context)
        {
            this.FilePath = info.GetString("FilePath");
        }

        /// <summary>
        /// シリアル化情報で、ターゲットのオブジェクトに関する情報を設定します。
        /// </summary>
        /// <param name="info">オブジェクトに関するシリアル化された情報を保持する <see cref="SerializationInfo"/>。</param>
        /// <param name="context">シリアル化されるデータの取り出し元または格納先を記述する <see cref="StreamingContext"/>。</param>
        public override void GetObjectData(SerializationInfo info, StreamingContext context)
        {
            base.GetObjectData(info, context);

            // This key must match the one read in the serialization constructor, or
            // deserialization cannot find the path.
            info.AddValue("FilePath", this.FilePath);
        }
    }
}
