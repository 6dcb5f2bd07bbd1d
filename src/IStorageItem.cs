/*
 * Contract for stored items that carry a required order Guid.
 */
using System;

namespace Resto.Front.Api.ZennoRa {
    public interface IStorageItem {
        Guid orderId { get; set; }
    }
}
