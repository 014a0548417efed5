using System;
using System.Threading;

namespace Brarovo.Front.Api.TallaRel.Helpers
{
    /// <summary>
    /// Поддерживает подписку на уведомления Front API.
    ///
    /// Любая ошибка в Rx-цепочке сопровождается OnError и отменой подписки. Наблюдатель
    /// переподписывает источник, изолируя ошибку внутри самого плагина, а затем перечитывает
    /// изменения, которые могли быть утеряны в этом окне.
    /// </summary>
    internal sealed class NotificationResubscriber
    {
        private readonly Action<IDisposable> register;
        private readonly Func<bool> isDisposed;
        private readonly Action<string, Exception> logError;

        /// <param name="register">Регистрирует подписку как ресурс плагина.</param>
        /// <param name="isDisposed">Возвращает true после отмены подписок плагина.</param>
        /// <param name="logError">Записывает ошибку в лог плагина.</param>
        public NotificationResubscriber(
            Action<IDisposable> register,
            Func<bool> isDisposed,
            Action<string, Exception> logError)
        {
            this.register = register ?? throw new ArgumentNullException(nameof(register));
            this.isDisposed = isDisposed ?? throw new ArgumentNullException(nameof(isDisposed));
            this.logError = logError ?? throw new ArgumentNullException(nameof(logError));
        }

        /// <summary>
        /// Подписывается на источник и переподписывается после его ошибки.
        ///
        /// onRestored — перечитка состояния после переподписки. Нужна для источников, уведомления
        /// которых дают только изменения: иначе то, что произошло во время обрыва, останется
        /// незамеченным до следующего события.
        /// </summary>
        public void Subscribe<T>(
            string name,
            IObservable<T> notification,
            Action<T> onNext,
            Action onRestored = null)
        {
            // Every resubscription registers its new subscription with the plugin, so plugin
            // disposal also releases subscriptions created after an error.
            register(notification.Subscribe(new Observer<T>(
                onNext,
                error => Resubscribe(name, notification, onNext, onRestored, error))));
        }

        private void Resubscribe<T>(
            string name,
            IObservable<T> notification,
            Action<T> onNext,
            Action onRestored,
            Exception error)
        {
            logError(name + ": ошибка источника уведомлений, переподписываемся", error);
            // The error is logged before this check, so errors that arrive during shutdown are
            // still recorded but start no new subscription.
            if (isDisposed()) return;

            try
            {
                // The new observer has its own stop flag and error handler, so each later failure
                // starts the same cycle again.
                Subscribe(name, notification, onNext, onRestored);
            }
            catch (Exception ex)
            {
                logError(name + ": не удалось переподписаться, уведомления не придут до перезапуска плагина", ex);
                return;
            }

            try
            {
                // The reread runs only after the new subscription exists. Changes made during the
                // reread then arrive as ordinary notifications.
                onRestored?.Invoke();
            }
            catch (Exception ex)
            {
                // A failed reread is only logged. The new subscription stays active.
                logError(name + ": не удалось перечитать данные после переподписки", ex);
            }
        }

        /// <summary>
        /// Оборачивает обработчик в наблюдателя.
        ///
        /// Источник после ошибки отменяется сам и не должен присылать ни ошибок, ни завершения.
        /// Поэтому OnError срабатывает не более одного раза — иначе переподписка запускалась бы
        /// несколько раз. Дополнительный флаг прекращает доставку значений от осиротевшей
        /// подписки, если источник всё же пришлёт значение после ошибки.
        /// </summary>
        private sealed class Observer<T> : IObserver<T>
        {
            private readonly Action<T> onNext;
            private readonly Action<Exception> onError;
            private int stopped;

            public Observer(Action<T> onNext, Action<Exception> onError)
            {
                this.onNext = onNext;
                this.onError = onError;
            }

            public void OnNext(T value)
            {
                // A value that arrives from another thread after an error or completion is
                // dropped.
                if (Volatile.Read(ref stopped) == 0) onNext(value);
            }

            public void OnError(Exception error)
            {
                if (Interlocked.Exchange(ref stopped, 1) == 0) onError(error);
            }

            /// <summary>
            /// Completion stops delivery but does not trigger resubscription.
            /// </summary>
            public void OnCompleted() => Interlocked.Exchange(ref stopped, 1);
        }
    }
}
