using Newtonsoft.Json;
using Brarovo.Front.Api.Data.Device;
using Brarovo.Front.Api.Data.Device.Results;
using Brarovo.Front.Api.Data.Device.Tasks;
using Brarovo.Front.Api.Data.Nomenclature;
using Brarovo.Front.Api.Data.Orders;
using Brarovo.Front.Api.Data.Payments;
using Brarovo.Front.Api.Data.Security;
using Brarovo.Front.Api.Devices;
using Brarovo.Front.Api.UI;
using Brarovo.Front.Api.TallaRel.Models;
using System;
using System.Linq;

namespace Brarovo.Front.Api.TallaRel
{
    /// <summary>
    /// Обработчик действий с чеками.
    /// </summary>
    class ChequeTaskProcessor : IChequeTaskProcessor
    {
        public bool IsPrimary => true;

        /// <summary>
        /// Действие после окончательного подтверждения печати чека, когда у чека уже присвоен внутренний номер и получен фискальный признак.
        /// На данном этапе взаимодействия с оператором не работают.
        /// </summary>
        /// <param name="chequeTask">Задание на печать чека.</param>
        /// <param name="result">Результат выполнения задания печати чека.</param>
        /// <param name="device">Фискальное устройство.</param>
        /// <param name="operationService">Операции.</param>
        /// <param name="viewManager"></param>
        public void AfterDoChequeAction(ChequeTask chequeTask, PostResult result, ICashRegisterInfo device,
            IOperationService operationService, IViewManager viewManager)
        {
        }
        

        /// <summary>
        /// Left empty, as is every other After and Before hook here; refund requests go out only
        /// from BeforeDoChequeAction.
        /// </summary>
        public void AfterDoFfd11CorrectionOnPaymentOrderAction(Ffd11CorrectionTask correctionTask, PostResult result, ICashRegisterInfo device, IViewManager viewManager)
        {
        }

        public void AfterDoFfd11CorrectionOnPaymentOrderAction(Ffd11CorrectionTask correctionTask, PostResult result, ICashRegisterInfo device, IOperationService operationService, IViewManager viewManager)
        {
        }

        /// <summary>
        /// Действие после открытия смены.
        /// </summary>
        /// <param name="device">Фискальное устройство.</param>
        /// <param name="result">Результат выполнения задания.</param>
        /// <param name="viewManager"></param>
        public void AfterOpenSession(ICashRegisterInfo device, PostResult result, IViewManager viewManager)
        {
        }

        /// <summary>
        /// Действие после выполнения задания внесения в кассу (оформления кассовой операции "Внесение").
        /// </summary>
        /// <param name="device">Устройство.</param>
        /// <param name="sum">Внесенная в кассу сумма.</param>
        /// <param name="result">Результат выполнения задания.</param>
        /// <param name="viewManager"></param>
        public void AfterPayIn(ICashRegisterInfo device, decimal sum, PostResult result, IViewManager viewManager)
        {
        }

        /// <summary>
        /// Действие после выполнения задания выемки из кассы (оформления кассовой операции "Выемка").
        /// </summary>
        /// <param name="device">Устройство.</param>
        /// <param name="sum">Выплаченная сумма.</param>
        /// <param name="result">Результат выполнения задания.</param>
        /// <param name="viewManager"></param>
        public void AfterPayOut(ICashRegisterInfo device, decimal sum, PostResult result, IViewManager viewManager)
        {
        }

        public void AfterXReport(ICashRegisterInfo device, PostResult result, IViewManager viewManager)
        {
        }

        public void AfterZReport(ICashRegisterInfo device, PostResult result, IUser authUser, IViewManager viewManager)
        {
        }

        /// <summary>
        /// Действие перед печатью чека. На данном этапе можно взаимодействовать с оператором.
        /// </summary>
        /// <param name="chequeTask">Задание на печать чека.</param>
        /// <param name="device">Фискальное устройство.</param>
        /// <param name="chequeExtensions">Обогащения фискального чека. Обогащения можно добавлять, если режим совместимости с внешней фискализацией выключен.</param>
        /// <param name="viewManager"></param>
        /// <returns>Результат действия, возвращающий Data.Device.BeforeDoChequeActionResult? - действие может быть прервано плагином</returns>
        public BeforeDoChequeActionResult BeforeDoChequeAction(ChequeTask chequeTask, ICashRegisterInfo device, CashRegisterChequeExtensions chequeExtensions, IViewManager viewManager)
        {
            // Any exception is logged and swallowed, and every path returns null, so a failed
            // refund request never stops the cheque from printing.
            try
            {
                // When disable_websocet is set, the plugin does nothing at all, even for refunds.
                if (Properties.Settings.Default.disable_websocet)
                {
                    return null;
                }
                // Refund requests are sent from here only while enable_plugin_payment is false.
                if (Properties.Settings.Default.enable_plugin_payment == false)
                {
                    if (chequeTask.IsRefund)
                    {
                        // The cheque's card payments are matched by payment type name, while the
                        // order payments below are matched by Id.
                        if (chequeTask.CardPayments.Any(x => x.Name == TallaRel.PaymentType?.Name))
                        {
                            var order = PluginContext.Operations.GetOrderById(chequeTask.OrderId);
                            // Only closed orders qualify; a refund cheque for an order in any
                            // other status sends nothing.
                            if (order.Status == OrderStatus.Closed)
                            {
                                // The payment graph holds back-references; Ignore drops them so
                                // the log call does not throw on a self-referencing loop.
                                PluginContext.Log.Info(JsonConvert.SerializeObject(order.Payments,
                                    new JsonSerializerSettings()
                                    {
                                        ReferenceLoopHandling = ReferenceLoopHandling.Ignore
                                    }));
                                // When PaymentType is null, comparing against a null Id matches
                                // nothing, so the loop below only runs with PaymentType set.
                                var elsaviaPayments = order.Payments.Where(x => x.Type.Id == TallaRel.PaymentType?.Id).ToList();
                                if (elsaviaPayments.Count > 0)
                                {
                                    // One refund request goes out per matching payment, each for
                                    // that payment's own Sum: two payments of 500 give two
                                    // requests of 500, not one of 1000.
                                    foreach (var elsaviaPayment in elsaviaPayments)
                                    {
                                        ElsaviaData _elsaviaData = null;
                                        try
                                        {
                                            // The serialized data sits in CardNumber when the type
                                            // can be externally processed, otherwise in
                                            // CustomData. A cast to the wrong additional-data type
                                            // throws and is caught below.
                                            var _customData = TallaRel.PaymentType.CanBeExternalProcessed ? ((CardPaymentItemAdditionalData)elsaviaPayment.AdditionalData)?.CardNumber : ((ExternalPaymentItemAdditionalData)elsaviaPayment.AdditionalData)?.CustomData;
                                            if (_customData != null)
                                            {
                                                _elsaviaData = JsonConvert.DeserializeObject<ElsaviaData>(_customData);
                                            }
                                        }
                                        catch (Exception e)
                                        {
                                            // A bad cast or invalid JSON is only logged; _elsaviaData
                                            // stays null and the refund is still requested.
                                            PluginContext.Log.Error(e.ToString());
                                        }

                                        // The point of sale name wins over the name in the stored
                                        // data; with neither, the name is null. An exception from
                                        // ReturnPayment ends the loop, so later payments get no
                                        // refund request.
                                        TallaRel.socket.ReturnPayment(order.Id, elsaviaPayment.Sum, elsaviaPayment.PointOfSale?.Name ?? _elsaviaData?.name, _elsaviaData, chequeTask.CashierId, chequeTask.CashierName, viewManager);
                                    }
                                }

                                
                            }
                        }
                    }
                }
                return null;
            }
            catch (Exception ex)
            {
                PluginContext.Log.Error(ex.ToString());
            }

            return null;
        }

        /// <summary>
        /// Действие перед печатью коррекции УПД. На данном этапе можно взаимодействовать с оператором.
        /// </summary>
        /// <param name="correctionTask">Задание на печать коррекции УПД.</param>
        /// <param name="device">Фискальное устройство.</param>
        /// <param name="viewManager"></param>
        /// <returns>Результат действия, возвращающий Data.Device.BeforeDoChequeActionResult? - действие может быть прервано плагином</returns>
        public BeforeDoChequeActionResult BeforeDoFfd11CorrectionOnPaymentOrderAction(
            Ffd11CorrectionTask correctionTask, ICashRegisterInfo device, IViewManager viewManager)
        {
            // Returning null leaves the correction print as is.
            return null;
        }

        /// <summary>
        /// Действие перед открытием смены. На данном этапе можно взаимодействовать с оператором.
        /// </summary>
        /// <param name="device">Фискальное устройство.</param>
        /// <param name="authUser">Кассир, который открывает смену.</param>
        /// <param name="viewManager"></param>
        public void BeforeOpenSession(ICashRegisterInfo device, IUser authUser, IViewManager viewManager)
        {
        }

        /// <summary>
        /// Действие перед выполнением задания внесения в кассу (оформления кассовой операции "Внесение").
        /// На данном этапе можно взаимодействовать с оператором.
        /// </summary>
        /// <param name="device">Устройство.</param>
        /// <param name="sumToPayIn">Сумма, которую предстоит внести в кассу.</param>
        /// <param name="isCloseSession">Флаг, который определяет, закроется ли смена после выполнения задания.</param>
        /// <param name="cashier">Кассир.</param>
        /// <param name="viewManager"></param>
        public void BeforePayIn(ICashRegisterInfo device, decimal sumToPayIn,
            bool isCloseSession, IUser cashier, IViewManager viewManager)
        {
        }

        /// <summary>
        /// Действие перед выполнением задания выемки из кассы (оформления кассовой операции "Выемка").
        /// На данном этапе можно взаимодействовать с оператором.
        /// </summary>
        /// <param name="device">Устройство.</param>
        /// <param name="availableSum">Сумма, которая есть в фискальном устройстве (сумма, которую можно изъять).</param>
        /// <param name="sumToPayOut">Сумма, которую предстоит выдать из кассы (сумма для изъятия).</param>
        /// <param name="isCloseSession">Флаг, который определяет, закроется ли смена после выполнения задания.</param>
        /// <param name="cashier">Кассир.</param>
        /// <param name="viewManager"></param>
        public void BeforePayOut(ICashRegisterInfo device, decimal availableSum, ref decimal sumToPayOut,
            bool isCloseSession, IUser cashier, IViewManager viewManager)
        {
        }

        public void BeforeXReport(ICashRegisterInfo device, IUser authUser, IViewManager viewManager)
        {
        }

        public void BeforeZReport(ICashRegisterInfo device, decimal cashRest, IUser authUser, IViewManager viewManager)
        {
        }
    }
}
