/*
 * Helpers that send an HTTP POST and read the reply as text. One overload sends a dictionary as
 * key=value pairs joined by & with a content type chosen by the caller; the other serializes any
 * object to JSON with Json.NET. Both return the server's response even for error status codes,
 * which they take from the WebException. GetResponseString reads a response body as UTF-8.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Net;
using System.Text;
using System.Threading;
using Newtonsoft.Json;

namespace HX_LinkMachine
{
    public class HttpService
    {

        /// <summary>
        /// 创建POST方式HTTP连接
        /// </summary>
        /// <param name="url">请求URL</param>
        /// <param name="parameters">请求参数</param>
        /// <param name="timeout">超时时间的【毫秒值】，超过该时间则报错，一般为0或者【null】，代表使用基础链接时间。</param>
        /// <param name="ContentType">请求头，请求方式，可以为【application/x-www-form-urlencoded;charset=UTF-8】或者【application/json】</param>
        /// <param name="requestEncoding">请求的编码格式</param>
        /// <param name="cookies">要添加到请求中的Cookie集合</param>
        /// <returns></returns>
        public static HttpWebResponse CreatePostHttpResponse(string url, IDictionary<string, object> parameters, int? timeout, string ContentType, Encoding requestEncoding, CookieCollection cookies)
        {
            // The ArgumentNullExceptions below are caught here too, so this overload reports every
            // failure, including a missing url, as null.
            try
            {

                if (string.IsNullOrEmpty(url))
                {
                    throw new ArgumentNullException("url");
                }
                if (requestEncoding == null)
                {
                    throw new ArgumentNullException("requestEncoding");
                }
                //设置头部信息
                HttpWebRequest request = WebRequest.Create(url) as HttpWebRequest;
                request.Method = "POST";
                request.ContentType = ContentType;
                // Without a value, HttpWebRequest's default timeout applies.
                if (timeout.HasValue)
                {
                    request.Timeout = timeout.Value;
                }
                if (cookies != null)
                {
                    // A new container is created for each request and is used only when cookies
                    // are given.
                    request.CookieContainer = new CookieContainer();
                    request.CookieContainer.Add(cookies);
                }
                //创建一个HTTP的连接请求
                HttpWebResponse HttpWebResponse;


                // Values are URL-encoded in requestEncoding. Example: {a: 1, b: "x&y"} becomes
                // a=1&b=x%26y. With no parameters, nothing is written to the request body.
                if (parameters != null && parameters.Count != 0)
                {
                    StringBuilder buffer = new StringBuilder();
                    int i = 0;
                    //获取传入的字典信息
                    foreach (string key in parameters.Keys)
                    {
                        string value = System.Web.HttpUtility.UrlEncode(Convert.ToString(parameters[key]), requestEncoding);
                        // The counter puts & before every pair except the first.
                        if (i > 0)
                        {
                            buffer.AppendFormat("&{0}={1}", key, value);
                        }
                        else
                        {
                            buffer.AppendFormat("{0}={1}", key, value);
                        }
                        i++;
                    }
                    byte[] data = requestEncoding.GetBytes(buffer.ToString());
                    using (Stream stream = request.GetRequestStream())
                    {
                        stream.Write(data, 0, data.Length);
                    }
                }
                //开始时间
                DateTime StartTime = DateTime.Now;
                // For an error status, a WebException still carries the server's response; when
                // there is none, as with a timeout, ex.Response is null and null is returned.
                try
                {
                    //请求数据
                    HttpWebResponse = (HttpWebResponse)request.GetResponse();
                }
                catch (WebException ex)
                {
                    HttpWebResponse = (HttpWebResponse)ex.Response;
                }

                try
                {
                    //结束时间  
                    DateTime EndTime = DateTime.Now;
                    //获取延时时间
                    TimeSpan sp = EndTime.Subtract(StartTime);
                }
                catch (Exception ex)
                {
                }
                return HttpWebResponse;
            }
            catch (Exception ex)
            {
                return null;
            }
        }

        /// <summary>
        /// 创建POST方式HTTP连接
        /// </summary>
        /// <param name="url">请求URL</param>
        /// <param name="parameters">请求参数</param>
        /// <param name="timeout">超时时间的【毫秒值】，超过该时间则报错，一般为0或者【null】，代表使用基础链接时间。</param>
        /// <param name="requestEncoding">请求的编码格式</param>
        /// <param name="cookies">要添加到请求中的Cookie集合</param>
        /// <returns>HttpWebResponse</returns>
        public static HttpWebResponse CreatePostHttpResponse(string url, object parameters, int? timeout, Encoding requestEncoding, CookieCollection cookies)
        {
            // Unlike the dictionary overload, argument errors and failures other than WebException
            // reach the caller.
            if (string.IsNullOrEmpty(url))
            {
                throw new ArgumentNullException("url");
            }
            if (requestEncoding == null)
            {
                throw new ArgumentNullException("requestEncoding");
            }
            //设置头部信息
            HttpWebRequest request = WebRequest.Create(url) as HttpWebRequest;
            request.Method = "POST";
            request.ContentType = "application/json; charset=utf-8";
            request.Headers.Add("Accept-Language", "zh-CN");
            request.Accept = "*/*";
          
             
            if (timeout.HasValue)
            {
                request.Timeout = timeout.Value;
            }
            if (cookies != null)
            {
                request.CookieContainer = new CookieContainer();
                request.CookieContainer.Add(cookies);
            }
            //创建一个HTTP的连接请求

            //判断是否需要拼接请求参数
            if (parameters != null)
            {
              
             
                //序列化传入的参数
                var str = JsonConvert.SerializeObject(parameters);
                // The JSON text is encoded with requestEncoding. Example: new { id = 3 } is sent
                // as {"id":3}.
                byte[] data = requestEncoding.GetBytes(str);
                using (Stream stream = request.GetRequestStream()) //这里往打开的链接中进行了传参写入
                {
                    stream.Write(data, 0, data.Length);//写入参数
                }
            }


            HttpWebResponse HttpWebResponse;
            try
            {
                //请求数据
                HttpWebResponse = (HttpWebResponse)request.GetResponse();
            }
            catch (WebException ex)
            {
                // Returns the error response for a 4xx or 5xx status, or null when the exception
                // carries none.
                HttpWebResponse = (HttpWebResponse)ex.Response;
            }
            return HttpWebResponse;
        }


        /// <summary>
        /// 通过请求接收响应流，并转换为数据类型：字符串；
        /// </summary>
        /// <param name="webresponse">来自Http请求的响应</param>
        /// <returns></returns>
        public static string GetResponseString(HttpWebResponse webresponse)
        {
            //用来接收响应的返回体
            string result = "";
            // Always decodes the body as UTF-8. A null webresponse, which the POST helpers can
            // return, throws here.
            using (Stream stream = webresponse.GetResponseStream())    //得到请求返回值，读取返回流  
            {
                //StreamReader对get/post等各种请求响应的resultStream通过byte数据流进行读取
                StreamReader sr = new StreamReader(stream, Encoding.UTF8);
                //最后输出返回的body
                result = sr.ReadToEnd();
            }
            return result;
        }
       
    }
}
