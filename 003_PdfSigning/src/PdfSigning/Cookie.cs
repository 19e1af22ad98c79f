/*
 * Holds one HTTP cookie as a name, a value, the expires, domain and path attributes as plain
 * strings, and a secure flag. Parse builds a cookie from semicolon-separated header text: the
 * first pair becomes the name and value, and later pairs are looked up by attribute name. Cookies
 * from Parse carry store = false, while those made through the public constructors carry store =
 * true, which IsSimple reports. Equals3 identifies a cookie by its name, domain and path.
 */
using System;
using System.Security.Authentication;

namespace PdfSigning
{    
    /// <summary>
    /// HTTP 自定义cookie类
    /// </summary>
    internal class Cookie : DocumentBase
    {
        private string domain="";       //域
        private string expires="";       //到期
        private string name="";       //键
        private string path="";       //路径
        private bool secure=false;       //安全
        private string value="";       //值
        private bool store=false;      //是否需要保存本地cookie

        /// <summary>
        /// 解析cookie字符串
        /// </summary>
        /// <param name="cookieText">cookie字符串</param>
        /// <returns>返回一个cookie对象</returns>
        public static Cookie Parse(string cookieText) {
            // Splits text such as "sid=abc; path=/; secure" into name/value pairs; when the list
            // comes back empty, Parse returns null.
            App.Core.ObjectList pairs = NameValuePair2.ParseSemicolonList(cookieText);  //cookie集合
            if(pairs.Count > 0){
                // The first pair is taken as the cookie itself, so in the example the name is
                // "sid" and the value is "abc".
                NameValuePair2 first = (NameValuePair2)pairs[0];

                string b_key = first.GetName();
                string b_value = first.GetItemValue();
                string b_expire = NameValuePair2.FindValue(pairs, "expires");
                string b_domain = NameValuePair2.FindValue(pairs, "domain");
                string b_path = NameValuePair2.FindValue(pairs, "path");
                // Secure is a bare attribute with no value, so its presence alone sets the flag.
                bool b_secure = NameValuePair2.ContainsName(pairs, "secure");

                return new Cookie(b_key, b_value, b_expire, b_domain,
                        b_path, b_secure, false);
            }
            
            return null;
        }

        /// <summary>
        /// 无参构造函数
        /// </summary>
        public Cookie()
            : this("", "", "", "", "", false, true) {
        }

        /// <summary>
        /// Leaves expires, domain and path empty, turns secure off and sets store to true.
        /// </summary>
        public Cookie(string key, string value)
            : this(key, value, "", "", "", false, true) {
        }

        /// <summary>
        /// cookie构造方法
        /// </summary>
        /// <param name="key">键</param>
        /// <param name="value">值</param>
        /// <param name="expires">到期时间</param>
        /// <param name="domain">域名</param>
        /// <param name="path">可以访问此Cookie的资源路径</param>
        /// <param name="secure">是否只使用安全连接传递Cookie</param>
        /// <param name="store">是否需要保存本地cookie</param>
        public Cookie(string key, string value, string expires, string domain, string path,
                bool secure, bool store) {
            this.name = key;
            this.value = value;
            this.expires = expires;
            this.domain = domain;
            this.path = path;
            this.secure = secure;
            this.store = store;
        }

        /// <summary>
        /// 获取cookie的键名
        /// </summary>
        /// <returns>返回键名</returns>
        public string GetName() {
            return name;
        }

        /// <summary>
        /// 获取cookie的值
        /// </summary>
        /// <returns>返回cookie的值</returns>
        public string GetValue() {
            return value;
        }

        /// <summary>
        /// 获取cookie的到期时间
        /// </summary>
        /// <returns>返回到期时间</returns>
        public string GetExpires() {
            return expires;
        }

        /// <summary>
        /// 获取cookie的域名
        /// </summary>
        /// <returns>返回域名</returns>
        public string GetDomain() {
            return domain;
        }

        /// <summary>
        /// 获取cookie的路径
        /// </summary>
        /// <returns>返回路径</returns>
        public string GetPath() {
            return path;
        }

        /// <summary>
        /// 获取cookie是否使用安全连接
        /// </summary>
        /// <returns>是否使用安全连接</returns>
        public bool IsSecure() {
            return secure;
        }

        /// <summary>
        /// 设置cookie的键
        /// </summary>
        /// <param name="k">键</param>
        public void SetName(string k) {
            name = k;
        }

        /// <summary>
        /// 设置cookie的值
        /// </summary>
        /// <param name="v">值</param>
        public void SetValue(string v) {
            value = v;
        }

        /// <summary>
        /// cookie是否具有存储性
        /// </summary>
        /// <returns>如果该cookie需要保存真返回<CODE>true</CODE></returns>
        public bool IsSimple() {
            return store;
        }

        public override bool Equals3(object other)
        {
            // A string argument is compared with the name only, ordinally and case-sensitively, so
            // Equals3("sid") is true for the cookie above whatever its path or domain.
            if (other is string)
            {
                return name.Equals(other);
            }
            else if (other is Cookie)
            {
                Cookie obj = (Cookie)other;
                // Value, expires and secure are not compared, so a cookie with a new value but the
                // same name, domain and path counts as equal to the old one.
                return name.Equals(obj.name) && domain.Equals(obj.domain)
                        && path.Equals(obj.path);
            }
            return base.Equals3(other);
        }

        public override int GetHashCode()
        {
            return base.GetHashCode();
        }

        public override string ToString()
        {
            // Gives only the name=value form without attributes, e.g. "sid=abc".
            return name + "=" + value;
        }

        public override object Clone()
        {
            // This is a member-wise copy. Every field is a string or a bool, so assigning a new
            // name or value on the copy leaves the original unchanged.
            return MemberwiseClone();
        }
    }
}
