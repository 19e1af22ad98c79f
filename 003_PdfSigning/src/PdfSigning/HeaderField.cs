namespace PdfSigning
{
    /// <summary>
    /// QPACK索引对象
    /// </summary>
    internal class HeaderField
    {
        private string name = "";  //字段名
        private string value = "";  //字段值

        /// <summary>
        /// QPACK索引对象的构造方法
        /// </summary>
        /// <param name="name">字段名</param>
        /// <param name="value">字段值</param>
        public HeaderField(string name, string value) {
            // DynamicTable.GetEntry returns these same objects, so the setters change table
            // contents; the table's tableSize was computed from the lengths at insert time and
            // isn't adjusted by them.
            this.name = name;
            this.value = value;
        }

        /// <summary>
        /// 获取头部的名称
        /// </summary>
        public string GetName() {
            return name;
        }

        /// <summary>
        /// 设置头部的名称
        /// </summary>
        /// <param name="headerName">头部名称</param>
        public void SetName(string headerName) {
            name = headerName;
        }

        /// <summary>
        /// 获取值
        /// </summary>
        public string GetValue() {
            return value;
        }

        /// <summary>
        /// 设置头部值
        /// </summary>
        /// <param name="headerValue">头部值</param>
        public void SetValue(string headerValue) {
            value = headerValue;
        }
    }
}
