/*
 * Cancels a reserve that is still unpaid after a configured wait: it cancels it in the till,
 * reports the cancellation to the service through CancelReserve, and removes it from the cache.
 * The calling thread stays blocked through the wait and through every retry.
 */
using System;
using System.Collections.Concurrent;
using System.Threading;
using System.Windows;
using System.Windows.Threading;
using Newtonsoft.Json;
using Brarovo.Front.Api;
using Brarovo.Front.Api.Data.Brd;
using Brarovo.Front.Api.Data.Common;
using Brarovo.Front.Api.Data.Payments;
using Brarovo.Front.Api.Data.User;
using Brarovo.Front.Api.Exceptions;
using Brarovo.Front.Api.UI;
using Brarovo.Front.Api.TallaRel.Extensions;
using Brarovo.Front.Api.TallaRel.Helpers;
using Brarovo.Front.Api.TallaRel.Models;
using Brarovo.Front.Api.TallaRel.Properties;
using Settings = Brarovo.Front.Api.TallaRel.Properties.Settings;
namespace Brarovo.Front.Api.TallaRel
{
    public partial class Websocket : IDisposable
    {
        private void CancelUnpaidReserveAfterTimeout(IReserve reserve)
        {
            Thread.Sleep(Settings.Default.booking_timeout);
            // Reloads the reserve by id, because payments may have been made during the wait.
            reserve = PluginContext.Operations.GetReserveById(reserve.Id);
            PluginContext.Log.Info("Check reserve: " + JsonConvert.SerializeObject(reserve,
                new JsonSerializerSettings { ReferenceLoopHandling = ReferenceLoopHandling.Ignore }));
            // A reserve with any payment is left as it is.
            if (reserve.Order != null && reserve.Order.Payments.Count != 0)
                return;

            // Set once the till has cancelled the reserve, so a retry that finds the reserve closed by
            // this method still tells the service and drops the cached entry.
            var cancelledInTill = false;
            while (true)
            {
                try
                {
                    reserve = PluginContext.Operations.GetReserveById(reserve.Id);
                    // A reserve that is closed before this method cancels it needs no action. Once
                    // this method has cancelled it, a closed status is expected, so the loop goes
                    // on to notify the service.
                    if (reserve.Status == ReserveStatus.Closed && !cancelledInTill)
                        break;
                    // Prepaid or paid in the meantime: stop without cancelling.
                    if ((reserve.Order?.WasPrepaid ?? false) || reserve.Order?.Payments.Count > 0)
                        break;

                    PluginContext.Log.Info("Cancel reserve: " + JsonConvert.SerializeObject(reserve,
                        new JsonSerializerSettings { ReferenceLoopHandling = ReferenceLoopHandling.Ignore }));
                    if (!cancelledInTill)
                        PluginContext.Operations.CancelReserve(reserve, ReserveCancelReason.ClientRefused,
                            CredentialsHelper.GetCredentials(null, false));
                    // Set before the service call, so a failure there retries without cancelling
                    // in the till a second time.
                    cancelledInTill = true;
                    CancelReserve(reserve.Id, "Истекло время ожидания");
                    CashHelper.RemoveReserve(reserve.Id);
                }
                catch (Exception e)
                {
                    PluginContext.Log.Error(e.ToString());
                    // Each failure warns the operator and retries after one minute, with no limit
                    // on attempts.
                    PluginContext.Operations.AddWarningMessage(
                        "Не удалось автоматически отменить банкет: закройте окно резерва, либо отмените вручную",
                        "ELSAVIA", null);
                    Thread.Sleep(TimeSpan.FromMinutes(1));
                    continue;
                }
                // Reached only when every step succeeded, or when the reserve turned out to be
                // closed or paid.
                break;
            }
        }
    }
}
