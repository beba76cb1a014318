/*
 * URL resolver that sends HTTP Basic credentials from userName and passWord. For http or https
 * requests that want a Stream, it makes up to five attempts 250 ms apart, retrying only when the
 * server answers 401 and rethrowing every other error. After five 401 answers it throws an empty
 * WebException; other schemes and other requested types go to the base resolver.
 */
using System;
using System.IO;
using System.Net;
using System.Xml;
using System.Xml.XPath;
using System.Text;

internal class XmlTwitterResolver : XmlUrlResolver
{
    private ICredentials credentials;

    /// <summary>
    /// Nothing in this class changes this flag, so the HTTP branch is always taken for http and
    /// https.
    /// </summary>
    private bool enableHttpCaching = true;

    /// <summary>
    /// Also forwards the credentials to the base class, which uses them on the fallback path.
    /// </summary>
    public override ICredentials Credentials
    {
        set
        {
            this.credentials = value;
            base.Credentials = value;
        }
    }

    public string userName { get; set; }

    public string passWord { get; set; }

    public override object GetEntity(Uri absoluteUri,
                            string role, Type ofObjectToReturn)
    {

        if (absoluteUri == null)
        {
            throw new ArgumentNullException("absoluteUri");
        }

        // リソースがHTTP(S) かつ キャッシュ機能を使用している場合
        if ((absoluteUri.Scheme == "http" || absoluteUri.Scheme == "https") && this.enableHttpCaching)
        {
            // Streamのみを返す() を使用する場合

            if (ofObjectToReturn == null ||
                ofObjectToReturn == typeof(Stream))
            {
                const int retryInterval = 250;
                const int retryCount = 5;

                Stream s_retry;
                for (int intRetry = 0; intRetry < retryCount; intRetry++)
                {
                    // HTTPリクエストを作成し、レスポンスのストリーム取得
                    WebRequest req = WebRequest.Create(absoluteUri);
                    // The header is rebuilt on every attempt; userName "a" and passWord "b" give
                    // "Basic YTpi", and a null part contributes an empty string.
                    req.Headers.Add(HttpRequestHeader.Authorization, "Basic " +
                        Convert.ToBase64String(Encoding.UTF8.GetBytes(this.userName + ":" + this.passWord)));
                    try
                    {
                        WebResponse resRetry = req.GetResponse();
                        s_retry = resRetry.GetResponseStream();
                    }
                    // HTTP 401エラーが発生した場合
                    catch (WebException wex_retry)
                    {
                        HttpWebResponse httpRes = wex_retry.Response as HttpWebResponse;
                        // Only a 401 is retried, and that response is closed before the wait.
                        if (httpRes != null && httpRes.StatusCode == HttpStatusCode.Unauthorized)
                        {
                            httpRes.Close();
                            // 間隔を250msに設定
                            System.Threading.Thread.Sleep(retryInterval);
                            continue;
                        }
                        // HTTP 401以外のエラーが発生した場合
                        else
                        {
                            // HTTPエラーをスローする
                            throw;
                        }
                    }
                    catch (Exception)
                    {
                        // HTTPエラー以外はスローする
                        throw;
                    }

                    // リトライに成功した場合
                    return s_retry;
                }
                // リトライに失敗した場合は、HTTPエラーをスローする
                throw new WebException();
            }
        }

        // キャッシュ機能を使用しない場合は
        // 基本クラスの処理を呼び出す
        return base.GetEntity(absoluteUri, role, ofObjectToReturn);
    }

}
