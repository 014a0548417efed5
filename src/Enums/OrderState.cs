using Newtonsoft.Json;
using Newtonsoft.Json.Converters;

namespace Brarovo.Front.Api.TallaRel.Enums
{
    /// <summary>
    /// Order states: freeze means the bill was requested, paid means it was paid.
    /// </summary>
    [JsonConverter(typeof(StringEnumConverter))]
    public enum OrderState
    {
        open,
        /// <summary>
        /// счёт запрошен
        /// </summary>
        freeze,
        /// <summary>
        /// счёт оплачен
        /// </summary>
        paid
    }
}
