/*
 * Defines the common reply envelope, which pairs a success flag with an untyped result and a
 * message.
 */
namespace CentralControlApi.DTOs
{
    /// <summary>
    /// 通用数据模型层
    /// </summary>
    public class CommonDTOs
    {
        public class HttpResultModel
        {
            /// <summary>
            /// The defaults describe a failed, empty reply, so a successful caller must set Success
            /// to true explicitly.
            /// </summary>
            public HttpResultModel()
            {
                Success = false;
                Result = null;
                Message = "";
            }
            public bool Success { get; set; }

            public object Result { get; set; }

            public string Message { get; set; }
        }
    }
}
