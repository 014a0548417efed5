using System;

/// <summary>
/// Starts unprocessed with null ResponseData. Only Processed changes that state, and nothing resets
/// it.
/// </summary>
class OrderReturnRequest
{

    public OrderReturnRequest(string requestId, Guid orderId)
    {
        RequestId = requestId;
        OrderId = orderId;
    }

    /// <summary>
    /// Идентификатор запроса.
    /// </summary>
    public string RequestId { get; private set; }

    /// <summary>
    /// Идентификатор заказа.
    /// </summary>
    public Guid OrderId { get; private set; }

    /// <summary>
    /// Отметить, как обработанный запрос.
    /// </summary>
    /// <param name="responseData">Сведения от обработки запроса.</param>
    public void Processed(string responseData)
    {
        // A second call keeps the flag set and overwrites the earlier ResponseData.
        IsProcessed = true;
        ResponseData = responseData;
    }

    /// <summary>
    /// Признак того, что запрос был обработан.
    /// </summary>
    public bool IsProcessed { get; private set; }

    /// <summary>
    /// Данные, полученные после обработки запроса.
    /// </summary>
    public string ResponseData { get; private set; }

}
