namespace CloudServer.Controllers
{
    /// <summary>
    /// Одна строка приобретения.
    /// </summary>
    public record PurchaseLineDto(
        Guid ProductId, // продукт
        int Quantity,   // количество
        decimal UnitCost // цена за единицу
    );
}
