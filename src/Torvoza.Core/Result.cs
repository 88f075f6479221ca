using System.Data;

namespace Torvoza.Core
{
    /// <summary>
    /// 操作结果: Code 为 0 表示成功
    /// </summary>
    public class Result
    {
        public int Code { get; set; }

        public string Message { get; set; }
    }

    /// <summary>
    /// 带 DataSet 的操作结果
    /// </summary>
    public class ResultDataSet : Result
    {
        public DataSet Result { get; set; }
    }

    /// <summary>
    /// 带 DataTable 的操作结果
    /// </summary>
    public class ResultDataTable : Result
    {
        public DataTable Result { get; set; }
    }
}
