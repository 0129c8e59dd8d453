namespace Velveren.Import.Renga
{
    /// <summary>
    /// Состояние проекта для обращений к модели: после открытия модель "успокаивается" 2,5 с,
    /// после закрытия - 0,5 с; между before_close и opened модель закрыта
    /// </summary>
    public static class RengaComLifecycleGuard
    {
        private const int OpenSettleMs = 2500;
        private const int CloseSettleMs = 500;
        private static readonly object sync = new object();
        private static DateTime settleUntilUtc = DateTime.MinValue;

        /// <summary>
        /// Модель закрыта (перед закрытием проекта и до следующего открытия)
        /// </summary>
        public static bool ProjectModelClosed { get; private set; }

        public static void NotifyOpened() => Set(false, OpenSettleMs);

        public static void NotifyBeforeClose() => Set(true, CloseSettleMs);

        public static void NotifyClosed() => Set(true, CloseSettleMs);

        private static void Set(bool closed, int settleMs)
        {
            lock (sync)
            {
                ProjectModelClosed = closed;
                settleUntilUtc = DateTime.UtcNow.AddMilliseconds(settleMs);
            }
        }

        /// <summary>
        /// Сколько миллисекунд еще ждать после последнего события проекта (0 - можно)
        /// </summary>
        public static int RemainingModelSettleMs()
        {
            lock (sync)
            {
                var ms = (settleUntilUtc - DateTime.UtcNow).TotalMilliseconds;
                return ms > 0 ? (int)Math.Ceiling(ms) : 0;
            }
        }

        public static bool IsLifecycleReady() => !ProjectModelClosed && RemainingModelSettleMs() == 0;

        /// <summary>
        /// Можно ли сейчас обращаться к приложению: оно есть и модель не закрыта
        /// </summary>
        public static bool CanQueryRengaApplication(object application) => application != null && !ProjectModelClosed;
    }
}
