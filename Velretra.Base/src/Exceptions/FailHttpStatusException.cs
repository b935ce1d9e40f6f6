using System;
using System.Net;
using System.Runtime.Serialization;

namespace Velretra.Base.Exceptions
{
    /// <summary>
    /// HTTP リクエストが失敗した時に発生する例外です。
    /// </summary>
    [Serializable]
    public class FailHttpStatusException : Exception
    {
        /// <summary>
        /// HTTP ステータスコードを取得します。
        /// </summary>
        public HttpStatusCode StatusCode { get; private set; }

        /// <summary>
        /// HTTP 応答の理由フレーズを取得します。
        /// </summary>
        public String ReasonPhrase { get; private set; }

        /// <summary>
        /// HTTP 応答のペイロードを取得します。
        /// 空行を含む場合があります。
        /// </summary>
        public String Content { get; private set; }

        /// <summary>
        /// <see cref="FailHttpStatusException"/> クラスの新しいインスタンスを
        /// 指定された HTTP ステータスコードとメッセージで初期化します。
        /// </summary>
        /// <param name="statusCode">HTTP ステータスコード</param>
        /// <param name="reasonPhrase">応答の理由フレーズ</param>
        /// <param name="content">応答のペイロード</param>
        public FailHttpStatusException(HttpStatusCode statusCode, String reasonPhrase, String content)
            : base($"Server returned status code : {statusCode} {reasonPhrase}")
        {
            // Setters are private, so these values are fixed once the exception is built.
            this.StatusCode = statusCode;
            this.ReasonPhrase = reasonPhrase;
            this.Content = content;
        }

        /// <summary>
        /// <see cref="FailHttpStatusException"/> クラスの新しいインスタンスを、
        /// シリアル化されたデータから初期化します。
        /// </summary>
        /// <param name="info">シリアル化オブジェクトのストリームを汲み出すために使用されるメソッド go にシリアル化されたオブジェクト情報を保持する <see cref="SerializationInfo"/></param>
        /// <param name="context">転送されるストリームに関するコンテキスト情報を含む <see cref="StreamingContext"/></param>
        protected FailHttpStatusException(SerializationInfo info, StreamingContext context) : base(info, context)
        {
            // Field names must match those written in GetObjectData or deserialization throws.
            this.StatusCode = (HttpStatusCode)info.GetValue("StatusCode", typeof(HttpStatusCode));
            this.ReasonPhrase = info.GetString("ReasonPhrase");
            this.Content = info.GetString("Content");
        }

        /// <summary>
        /// シリアル化情報で、ターゲットのオブジェクトに関する情報を設定します。
        /// </summary>
        /// <param name="info">オブジェクトに関するシリアル化された情報を保持する <see cref="SerializationInfo"/></param>
        /// <param name="context">シリアル化されるデータの取り出し元または格納先を記述する <see cref="StreamingContext"/></param>
        public override void GetObjectData(SerializationInfo info, StreamingContext context)
        {
            base.GetObjectData(info, context);

            // The base call must come first so the standard Exception fields are also written.
            info.AddValue("StatusCode", this.StatusCode);
            info.AddValue("ReasonPhrase", this.ReasonPhrase);
            info.AddValue("Content", this.Content);
        }
    }
}
