/*
 * Contract for stored items whose order Guid may be null.
 */
using System;

namespace Resto.Front.Api.ZennoRa.Models {
    public interface IStorageItem {
        Guid? OrderId { get; set; }
    }
}
