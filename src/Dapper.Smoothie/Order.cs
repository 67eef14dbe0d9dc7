namespace Dapper.Smoothie
{
    /// <summary>
    /// 排序类型
    /// </summary>
    public enum OrderByType
    {
        /// <summary>
        /// Neither member is zero, so default(OrderByType) matches no defined direction.
        /// </summary>
        Asc = 1,
        Desc = -1,
    }
}
