/*
 * Tracks one return request for an order, keyed by a request id, until a response arrives.
 */
using System;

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
    /// IsProcessed is set only here, and a later call replaces the stored ResponseData.
    /// </summary>
    public void Processed(string responseData)
    {
        IsProcessed = true;
        ResponseData = responseData;
    }

    public bool IsProcessed { get; private set; }
    public string ResponseData { get; private set; }
}
