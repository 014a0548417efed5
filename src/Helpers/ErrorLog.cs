using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.Linq;
using System.Reflection;
using Brarovo.Front.Api.Exceptions;
using Brarovo.Front.Api.TallaRel.Exceptions;

namespace Brarovo.Front.Api.TallaRel.Helpers
{
    /// <summary>
    /// Записывает в лог исключения плагина. Ожидаемые, «обработанные» сбои (типы
    /// TallaRel.Exceptions, исключения Brarovo.Front.Api.Exceptions и отмена операции)
    /// пишутся одной строкой без стека. По неожиданным сбоям пишется полный стек.
    /// </summary>
    internal static class ErrorLog
    {
        /// <summary>Типы исключений, которые считаются обработанными ошибками.</summary>
        private static readonly Type[] HandledTypes =
        {
            typeof(EntityAlreadyInUseException),
            typeof(EntityModifiedException),
            typeof(EntityUsingException),
            typeof(ConstraintViolationException),
            typeof(CafeSessionException),
            typeof(PaymentActionFailedException),
            typeof(BeforeProceedOrderPaymentOperationException),
            typeof(ExternalOperationCallingException),
            typeof(OperationCanceledException),
            typeof(RefundNeededException),
            typeof(NotAvailableException),
            typeof(PaymentRetryLaterException),
            typeof(AlreadyPayedByAnotherTypeException),
            typeof(AlreadyFiskalizedException),
            typeof(TerminalNotAvailableException)
        };

        public static void Write(Exception ex)
        {
            Write(null, ex);
        }

        public static void Write(string message, Exception ex)
        {
            if (ex == null)
            {
                PluginContext.Log.Error(message);
                return;
            }

            if (IsHandled(ex))
            {
                PluginContext.Log.Error(FormatHandled(message, ex, typeof(ErrorLog).Assembly));
                return;
            }

            if (string.IsNullOrWhiteSpace(message))
            {
                // With no message, ToString still gives the type, message, inner exceptions and
                // stack.
                PluginContext.Log.Error(ex.ToString());
                return;
            }

            PluginContext.Log.Error(message, ex);
        }

        /// <summary>Вся цепочка обёрнутых исключений — «обработанная» ошибка, если каждый её
        /// слой — обработанный тип. Обёртка другого типа вокруг обработанной ошибки
        /// считается неожиданной и пишется со стеком.</summary>
        internal static bool IsHandled(Exception ex)
        {
            // A single layer of an unhandled type anywhere in the chain sends the whole error to
            // the full stack trace.
            return ex != null && GetChain(ex).All(e => HandledTypes.Any(t => t.IsInstanceOfType(e)));
        }

        internal static string FormatHandled(string message, Exception ex, Assembly pluginAssembly)
        {
            var reason = string.Join("; inner ", GetChain(ex).Select(e => e.GetType().Name + ": " + e.Message));
            var place = FindPlace(ex, pluginAssembly);
            // For example: "Pay failed: NotAvailableException: x; inner
            // OperationCanceledException: y [at Tips.Pay]".
            return (string.IsNullOrWhiteSpace(message) ? string.Empty : message.Trim() + ": ")
                + reason
                + (place == null ? string.Empty : " [at " + place + "]");
        }

        /// <summary>Метод плагина, под которым сработало исключение, — первый кадр стека
        /// с типом из сборки плагина.</summary>
        internal static string FindPlace(Exception ex, Assembly pluginAssembly)
        {
            // Layers are tried outermost first, so the plugin method from the outer exception
            // wins.
            foreach (var e in GetChain(ex))
            {
                // GetFrames may return null for an exception with no trace, so fall back to an
                // empty array. File info is not needed.
                var at = (new StackTrace(e, false).GetFrames() ?? new StackFrame[0])
                    .Select(f => f.GetMethod())
                    .FirstOrDefault(m => m?.DeclaringType != null && m.DeclaringType.Assembly == pluginAssembly);
                if (at != null) return DescribeMethod(at);
            }
            return null;
        }

        internal static string DescribeMethod(MethodBase method)
        {
            var type = method.DeclaringType;
            var name = method.Name;
            // Кадр лямбды — класс <>c, метод <Метод>b__N_0, кадр
            // async-машины — <Метод>d__N.MoveNext; метод, с которого стартовал код, —
            // тот, чьё имя встречается в сгенерированном имени.
            while (type != null && type.Name.StartsWith("<") && type.DeclaringType != null)
            {
                // Each generated enclosing type such as <Pay>d__3 replaces the name with Pay. The
                // lambda class <>c yields null here, so the current name is kept.
                name = UnwrapGeneratedName(type.Name) ?? name;
                type = type.DeclaringType;
            }
            // For example, Tips.<>c with method <Pay>b__3_0 gives Tips.Pay, and
            // Tips.<Pay>d__3.MoveNext also gives Tips.Pay.
            return (type?.Name) + "." + (UnwrapGeneratedName(name) ?? name);
        }

        private static string UnwrapGeneratedName(string name)
        {
            if (string.IsNullOrEmpty(name) || name[0] != '<') return null;
            var end = name.IndexOf('>');
            // end > 1 rejects both the empty <> of the lambda class and names with no '>'.
            return end > 1 ? name.Substring(1, end - 1) : null;
        }

        private static IEnumerable<Exception> GetChain(Exception ex)
        {
            for (var current = ex; current != null; current = current.InnerException)
                yield return current;
        }
    }
}
