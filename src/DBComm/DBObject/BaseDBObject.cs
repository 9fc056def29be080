/*
 * Gives every row class a UUID, which updateForUUid matches on instead of setting.
 */
namespace TMA.DBComm.DBObject
{
    /// <summary>
    /// 数据行对象的基类：UUID是updateForUUid更新的键
    /// </summary>
    public class BaseDBObject
    {
        public string UUID { get; set; }
    }
}
