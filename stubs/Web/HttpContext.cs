// 替身 (stand-in): 加载 DAL 的 ASP.NET 宿主; 只给出 DAL 用到的 Request.PhysicalApplicationPath (应用程序的基目录)。
using System;

namespace System.Web
{
    public class HttpContext
    {
        public static HttpContext Current { get; } = new HttpContext();

        public HttpRequest Request { get; } = new HttpRequest();
    }

    public class HttpRequest
    {
        public string PhysicalApplicationPath
        {
            get { return AppContext.BaseDirectory; }
        }
    }
}
