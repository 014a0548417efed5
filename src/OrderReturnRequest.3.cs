/*
 * Tracks one return request for an order, with ids fixed at construction and a processed flag and
 * response text that start unset until marked.
 */
using System;

namespace Brarovo.Front.Api.TallaRel
{
	class OrderReturnRequest
	{
		public OrderReturnRequest(string requestId, Guid orderId)
		{
			RequestId = requestId;
			OrderId = orderId;
		}

		public string RequestId { get; private set; }
		public Guid OrderId { get; private set; }

		/// <summary>
		/// Sets the flag and stores the text together; calling again replaces the earlier response.
		/// </summary>
		public void Processed(string responseData)
		{
			IsProcessed = true;
			ResponseData = responseData;
		}

		public bool IsProcessed { get; private set; }
		public string ResponseData { get; private set; }
	}
}
