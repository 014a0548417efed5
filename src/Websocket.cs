/*
 * Cancels an unpaid reserve once a configured delay has passed, and filters reserve-to-table
 * entries down to those holding a listed table. Run waits, then re-reads the reserve on each
 * attempt. It stops if the reserve is gone, closed elsewhere, or paid. Otherwise it cancels the
 * reserve in the till, tells the service and drops the cached entry, retrying a minute apart on
 * failure.
 */
using System;
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.Linq;
using System.Security.Cryptography;
using System.Text;
using System.Threading;
using Newtonsoft.Json.Linq;
using Brarovo.Front.Api.Data.Brd;
using Brarovo.Front.Api.Data.Common;
using Brarovo.Front.Api.Data.Organization;
using Brarovo.Front.Api.TallaRel.Helpers;
using Brarovo.Front.Api.TallaRel.Properties;
using Encoding = System.Text.Encoding;
using Timer = System.Threading.Timer;

namespace Brarovo.Front.Api.TallaRel;

public partial class Websocket : IDisposable
{
	private sealed partial class HoldBookingAutoCancel
	{
		internal void Run()
		{
			try
			{
				// The delay blocks the thread running Run before the first check.
				Thread.Sleep(Settings.Default.booking_timeout);
				int attempt = 1;
				// Set once the till has cancelled the reserve, so a retry that finds the reserve closed by
				// this thread still tells the service and drops the cached entry.
				bool cancelledInTill = false;
				while (true)
				{
					try
					{
						IReserve bookingReserve = PluginContext.Operations.TryGetReserveById(reserveId);
						if (bookingReserve == null)
						{
							PluginContext.Log.Info($"hold_booking: бронь {reserveId} удалена, автоотмена не нужна");
							break;
						}
						// A reserve closed before this thread cancelled it was closed elsewhere,
						// so there is nothing left to do.
						if (bookingReserve.Status == ReserveStatus.Closed && !cancelledInTill)
						{
							break;
						}
						// With no order, the null-conditional count compares as null > 0, which is
						// false, so an order-less reserve is still cancelled.
						if ((bookingReserve.Order?.WasPrepaid ?? false) || bookingReserve.Order?.Payments.Count > 0)
						{
							break;
						}
						PluginContext.Log.Info("Cancel reserve: " + LogFormatHelper.Reserve(bookingReserve));
						if (!cancelledInTill)
							PluginContext.Operations.CancelReserve(bookingReserve, ReserveCancelReason.ClientRefused, CredentialsHelper.GetCredentials());
						cancelledInTill = true;
						owner.websocket.CancelReserve(bookingReserve.Id, "Истекло время ожидания");
						CashHelper.RemoveReserve(bookingReserve.Id);
						break;
					}
					catch (Exception ex)
					{
						ErrorLog.Write($"hold_booking: попытка {attempt} автоотмены брони {reserveId} не удалась", ex);
						// After the last allowed attempt the user is told to cancel by hand.
						// Earlier failures warn and retry after one minute.
						if (attempt >= Websocket.HoldBookingCancelAttempts)
						{
							PluginContext.Operations.AddErrorMessage("ELSAVIA - не удалось автоматически отменить неоплаченный банкет. Отмените его вручную", "ELSAVIA");
							break;
						}
						PluginContext.Operations.AddWarningMessage("Не удалось автоматически отменить банкет: закройте окно резерва, либо отмените вручную", "ELSAVIA");
						Thread.Sleep(TimeSpan.FromMinutes(1.0));
					}
					attempt++;
				}
			}
			catch (Exception ex)
			{
				ErrorLog.Write($"hold_booking: автоотмена брони {reserveId} прервана", ex);
			}
		}
	}

	private sealed class ReserveTableFilter
	{
		public List<Guid> table_id_list;

		public Func<Guid, bool> containsTablePredicate;

		/// <summary>
		/// True when any table id in the entry's bag is in table_id_list; the predicate delegate is
		/// created on first use and reused.
		/// </summary>
		internal bool HasListedTable(KeyValuePair<Guid, ConcurrentBag<Guid>> x)
		{
			return x.Value.Any(containsTablePredicate ?? (containsTablePredicate = IsInTableList));
		}

		internal bool IsInTableList(Guid t)
		{
			return table_id_list.Contains(t);
		}
	}
}
