namespace AutoUpdate.Windows
{
    /// <summary>
    /// 页面操作接口：MainWindow显示页面时调用Init
    /// </summary>
    interface IOperation
    {
        void Init();
    }
}
