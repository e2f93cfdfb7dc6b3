/*
 * Drives the tenant commerce API over HTTP: product and category upkeep, till sales with totals
 * and idempotency keys, returns, branch inventory moves, supplier purchases with their payments
 * and reversals, and supplier balances. Gyms provisions the two gyms once per ProgramFixture and
 * caches the task, so the tests in this class share one pair of gyms. To keep them apart, each
 * test works on products, suppliers and names made unique by Id. Helper builders shape the request
 * bodies, and Stock and Balance read back catalogue and per-branch quantities. A version read
 * through Balance has to be sent as expectedVersion on the next inventory call, because the server
 * refuses a stale one.
 */
using System.Net;
using System.Net.Http.Json;
using System.Runtime.CompilerServices;
using System.Text.Json;
using Xunit;
using static CloudServer.Tests.FrontDeskTests;

namespace CloudServer.Tests;

/// <summary>
/// Point of sale, stock, purchases and suppliers (/cloud-api/tenant), driven over HTTP in two provisioned gyms, each
/// with its owner and a reception user of branch North: one keeps stock on the product (gym mode), the other has
/// branch inventory enabled at its main branch (branch mode).
/// </summary>
public class CommerceTests : IClassFixture<ProgramFixture>
{
    private const string T = "/cloud-api/tenant";
    private readonly ProgramFixture _program;
    public CommerceTests(ProgramFixture program) => _program = program;

    private sealed record Shops(Desk Plain, Desk Branched);
    /// <summary>
    /// Holds the provisioning task for each fixture instance. Because the key is held weakly, the
    /// entry goes away together with the fixture.
    /// </summary>
    private static readonly ConditionalWeakTable<ProgramFixture, Task<Shops>> All = new();

    /// <summary>
    /// Every test awaits this cached task rather than provisioning again, so both gyms keep
    /// whatever state earlier tests left in them. That is why the tests compare before and after
    /// values or use fresh products.
    /// </summary>
    private Task<Shops> Gyms() => All.GetValue(_program, async p =>
    {
        // The branched gym is created first and switches on branch inventory at its main branch
        // before the plain gym is provisioned. The plain gym never enables inventory, so it stays
        // in gym mode, with stock kept on the product.
        var branched = await Shop(p);
        // Enabling needs confirmed set to true; the branch test shows that false is rejected with
        // 400 and that a second enable returns 409.
        Assert.True((await Body(await branched.Owner.PostAsJsonAsync(T + "/inventory/enable", new { openingBranchId = branched.Main, confirmed = true }))).GetProperty("enabled").GetBoolean());
        return new Shops(await Shop(p), branched);
    });

    /// <summary>
    /// Sets up one gym through the super-admin client: the owner account, the gym's first branch
    /// taken as Main, a new branch North, and a Reception user bound to North. It then signs both
    /// users in.
    /// </summary>
    private static async Task<Desk> Shop(ProgramFixture p)
    {
        var admin = await p.SuperAdmin();
        var owner = Id("owner") + "@shop.test";
        var (gymId, _, _) = await admin.ProvisionGym(Id("Shop "), owner, "Owner!2026pass");
        // The first entry of the gym's branch list is taken as the main branch. This lookup runs
        // before North is added, so at this point it is the branch the provisioning created.
        var main = (await (await admin.GetAsync($"/cloud-api/super-admin/gyms/{gymId}/branches")).ReadData())[0].GetProperty("id").GetGuid();
        var north = (await (await admin.PostAsJsonAsync("/cloud-api/super-admin/branches", new { gymId, name = "North" })).ReadData()).GetProperty("id").GetGuid();
        var reception = Id("rec") + "@shop.test";
        // Binding the reception user to North limits it to that branch. Its fullName "North Till"
        // comes back later as cashierName on its sales.
        await (await admin.PostAsJsonAsync($"/cloud-api/super-admin/gyms/{gymId}/owner-users",
            new { email = reception, password = "Rec!2026pass", fullName = "North Till", role = "Reception", branchId = north })).ReadData();
        // The Desk arguments are, in order: the owner's client, the reception client, the Main id
        // and the North id. Tests reach them as Owner, North, Main and NorthBranch.
        return new Desk(p.Client.WithToken(await p.Client.SignIn(owner, "Owner!2026pass")),
            p.Client.WithToken(await p.Client.SignIn(reception, "Rec!2026pass")), main, north);
    }

    /// <summary>
    /// Appends the first 8 hex digits of a new Guid. For example, Id("P ") gives "P " plus eight
    /// hex characters, and Id("") gives a bare 8-character string used as a barcode, so repeated
    /// runs on the shared gyms don't collide on names or barcodes.
    /// </summary>
    private static string Id(string prefix) => prefix + Guid.NewGuid().ToString("N")[..8];

    /// <summary>
    /// Creates a product with cost set to half its price. Stock defaults to 0 because a branch-mode
    /// gym refuses opening stock on the product (400), so only plain-gym callers pass a stock.
    /// </summary>
    private static async Task<Guid> Product(HttpClient owner, decimal price, int stock = 0, decimal taxRate = 0, int? lowStockThreshold = null) =>
        (await Body(await owner.PostAsJsonAsync(T + "/products", new { name = Id("P "), barcode = Id(""), price, costPrice = price / 2, taxRate, stockQuantity = stock, lowStockThreshold })))
            .GetProperty("id").GetGuid();

    /// <summary>
    /// Builds a one-line sale with a single payment. Method 0 is cash, the only method the tests
    /// accept overpayment with, returning change; a card overpayment is rejected. The discount
    /// applies to the whole sale, not to the line.
    /// </summary>
    private static object Sale(Guid product, int quantity, decimal unitPrice, decimal paid, int method = 0, string? key = null, decimal discount = 0) =>
        new { items = new[] { new { productId = product, quantity, unitPrice, discountAmount = 0m } }, payments = new[] { new { amount = paid, method } }, discountAmount = discount, idempotencyKey = key };

    private static async Task<int> Stock(HttpClient owner, Guid product) =>
        (await Body(await owner.GetAsync($"{T}/products/{product}"))).GetProperty("stockQuantity").GetInt32();

    /// <summary>
    /// Reads one branch's balance for one product, returning the quantity together with the version
    /// that the next adjustment or transfer from that branch must quote.
    /// </summary>
    private static async Task<(int Quantity, int Version)> Balance(HttpClient owner, Guid branch, Guid product)
    {
        var b = await Body(await owner.GetAsync($"{T}/inventory/balance/{branch}/{product}"));
        return (b.GetProperty("quantity").GetInt32(), b.GetProperty("version").GetInt32());
    }

    /// <summary>
    /// Shared body for adjustments and transfers. toBranchId is null for an adjustment, where
    /// quantity is a signed delta. requestId makes a retry come back as a duplicate instead of
    /// being applied twice.
    /// </summary>
    private static object Operation(Guid requestId, Guid product, Guid from, Guid? to, int quantity, int version) =>
        new { requestId, productId = product, fromBranchId = from, toBranchId = to, quantity, expectedVersion = version, reason = "count" };

    /// <summary>
    /// The server uses the requestId as the supplier's id (the supplier test finds it under that
    /// id). version 0 marks a new record.
    /// </summary>
    private static async Task<Guid> Supplier(HttpClient owner, string name) =>
        (await Body(await owner.PostAsJsonAsync(T + "/suppliers", new { requestId = Guid.NewGuid(), version = 0, name }))).GetProperty("id").GetGuid();

    /// <summary>
    /// Builds a received purchase in lowercase "iqd", which comes back as "IQD", with a fixed
    /// delivery cost of 1000 added to the total. For example, 24 × 400 + 10 × 1100 + 1000 = 21600.
    /// </summary>
    private static object Purchase(Guid requestId, Guid branch, Guid supplier, string? reference, params (Guid Product, int Quantity, decimal Cost)[] lines) =>
        new { requestId, branchId = branch, supplierId = supplier, currency = "iqd", supplierReference = reference, deliveryCost = 1000m, receivedConfirmed = true,
            lines = lines.Select(l => new { productId = l.Product, quantity = l.Quantity, unitCost = l.Cost }) };

    [Fact]
    public async Task ProductsAndCategoriesAreManagedAndABarcodeIsUsedOnce()
    {
        // Runs in the plain gym, where stock is kept on the product, so catalogue stock fields and
        // stock-adjust apply here.
        var shop = (await Gyms()).Plain;
        var drinks = (await Body(await shop.Owner.PostAsJsonAsync(T + "/products/categories", new { name = "Drinks" }))).GetProperty("id").GetGuid();
        var temp = (await Body(await shop.Owner.PostAsJsonAsync(T + "/products/categories", new { name = "Temp" }))).GetProperty("id").GetGuid();
        Assert.Equal("Cold drinks", (await Body(await shop.Owner.PutAsJsonAsync($"{T}/products/categories/{drinks}", new { name = "Cold drinks", color = "#00f" }))).GetProperty("name").GetString());
        // Temp is deleted here so that it can be reused below as a category that no longer exists.
        Assert.Equal(HttpStatusCode.NoContent, (await shop.Owner.DeleteAsync($"{T}/products/categories/{temp}")).StatusCode);
        Assert.Equal(HttpStatusCode.BadRequest, (await shop.Owner.PostAsJsonAsync(T + "/products/categories", new { name = " " })).StatusCode);

        var barcode = Id("");
        var water = await Body(await shop.Owner.PostAsJsonAsync(T + "/products", new { categoryId = drinks, name = "Water", barcode, price = 1000, costPrice = 400, taxRate = 0, stockQuantity = 10, lowStockThreshold = 3 }));
        var id = water.GetProperty("id").GetGuid();
        Assert.Equal(("Cold drinks", 10), (water.GetProperty("categoryName").GetString(), water.GetProperty("stockQuantity").GetInt32()));
        // The barcode is unique among live products in the gym, so a second product with the same
        // barcode gets 409. The last step of this test shows the barcode becomes free again once
        // Water is deleted.
        Assert.Equal(HttpStatusCode.Conflict, (await shop.Owner.PostAsJsonAsync(T + "/products", new { name = "Copy", barcode, price = 1, costPrice = 1, taxRate = 0, stockQuantity = 0 })).StatusCode);
        // temp was deleted above, so pointing a product at it is rejected.
        Assert.Equal(HttpStatusCode.BadRequest, (await shop.Owner.PostAsJsonAsync(T + "/products", new { categoryId = temp, name = "X", price = 1, costPrice = 1, taxRate = 0, stockQuantity = 0 })).StatusCode);
        // The North reception user can sell, but creating products is reserved for the owner.
        Assert.Equal(HttpStatusCode.Forbidden, (await shop.North.PostAsJsonAsync(T + "/products", new { name = "X", price = 1, costPrice = 1, taxRate = 0, stockQuantity = 0 })).StatusCode);
        var hidden = (await Body(await shop.Owner.PostAsJsonAsync(T + "/products", new { name = "Hidden", price = 5, costPrice = 1, taxRate = 0, stockQuantity = 0, isActive = false }))).GetProperty("id").GetGuid();

        // The update sends stockQuantity 0, yet the response still shows 10. Updating a product
        // leaves its stock alone; stock changes go through stock-adjust.
        var updated = await Body(await shop.Owner.PutAsJsonAsync($"{T}/products/{id}", new { categoryId = drinks, name = "Still water", barcode, price = 1250, costPrice = 500, taxRate = 5, stockQuantity = 0, lowStockThreshold = 3 }));
        Assert.Equal(("Still water", 1250m, 10), (updated.GetProperty("name").GetString(), updated.GetProperty("price").GetDecimal(), updated.GetProperty("stockQuantity").GetInt32()));
        // 10 − 8 leaves 2, which is at or below the threshold of 3, so the product is reported as
        // low stock.
        var adjusted = await Body(await shop.Owner.PostAsJsonAsync($"{T}/products/{id}/stock-adjust", new { delta = -8, reason = "breakage" }));
        Assert.Equal((2, true), (adjusted.GetProperty("stockQuantity").GetInt32(), adjusted.GetProperty("isLowStock").GetBoolean()));
        // This adjustment of −3 from 2 would leave −1 and carries no reason, and the request is
        // refused.
        Assert.Equal(HttpStatusCode.BadRequest, (await shop.Owner.PostAsJsonAsync($"{T}/products/{id}/stock-adjust", new { delta = -3 })).StatusCode);

        // Combines the low-stock flag with the category filter. Only Water is in Drinks, so
        // exactly one row is expected.
        var low = await Body(await shop.Owner.GetAsync(T + "/products?lowStock=true&categoryId=" + drinks));
        Assert.Equal(id, Assert.Single(low.GetProperty("items").EnumerateArray()).GetProperty("id").GetGuid());
        Assert.Equal(id, Assert.Single((await Body(await shop.Owner.GetAsync(T + "/products?search=" + barcode))).GetProperty("items").EnumerateArray()).GetProperty("id").GetGuid());
        // The point-of-sale list seen by reception includes active products and leaves out Hidden,
        // which was created with isActive false.
        var pos = (await Body(await shop.North.GetAsync(T + "/products/pos"))).EnumerateArray().Select(p => p.GetProperty("id").GetGuid()).ToList();
        Assert.Contains(id, pos);
        Assert.DoesNotContain(hidden, pos);
        // Hidden has no category, so Drinks counts only Water.
        Assert.Equal(1, (await Body(await shop.Owner.GetAsync(T + "/products/categories"))).EnumerateArray().Single(c => c.GetProperty("id").GetGuid() == drinks).GetProperty("productCount").GetInt32());

        Assert.Equal(HttpStatusCode.NoContent, (await shop.Owner.DeleteAsync($"{T}/products/{id}")).StatusCode);
        Assert.Equal(HttpStatusCode.NotFound, (await shop.Owner.GetAsync($"{T}/products/{id}")).StatusCode);
        // Body is given the new product's response without an expected status, so this succeeding
        // is the check that a deleted product's barcode can be reused.
        await Body(await shop.Owner.PostAsJsonAsync(T + "/products", new { name = "Reuse", barcode, price = 1, costPrice = 1, taxRate = 0, stockQuantity = 0 }));
    }

    [Fact]
    public async Task ASaleIsTotalledTakesStockAndIsRecordedOncePerKey()
    {
        // Water starts with 20 units. Shake has 10 units, 10% tax and a low-stock threshold of 8.
        var shop = (await Gyms()).Plain;
        var water = await Product(shop.Owner, 1000, 20);
        var shake = await Product(shop.Owner, 5000, 10, taxRate: 10, lowStockThreshold: 8);
        // The summary is read before and after, so sales left by other tests in the shared gym
        // cancel out of the comparison.
        var before = await Body(await shop.Owner.GetAsync(T + "/sales/summary"));
        var key = Id("sale-");
        // A local builder that reuses the same idempotency key, so calls can repeat the exact cart
        // or change only the water quantity.
        object Cart(int waters) => new
        {
            items = new object[] { new { productId = water, quantity = waters, unitPrice = 1000, discountAmount = 0 }, new { productId = shake, quantity = 2, unitPrice = 5000, discountAmount = 1000 } },
            payments = new[] { new { amount = 15000, method = 0 } }, discountAmount = 500, notes = "counter", idempotencyKey = key
        };
        var sale = await Body(await shop.Owner.PostAsJsonAsync(T + "/sales", Cart(3)));
        // 3 x 1000 + (2 x 5000 - 1000 + 10% tax) - 500 = 12400; 15000 cash leaves 2600 change.
        Assert.Equal((13000m, 1500m, 900m, 12400m, 2600m), (sale.GetProperty("subTotal").GetDecimal(), sale.GetProperty("discountAmount").GetDecimal(),
            sale.GetProperty("taxAmount").GetDecimal(), sale.GetProperty("total").GetDecimal(), sale.GetProperty("changeDue").GetDecimal()));
        var id = sale.GetProperty("id").GetGuid();
        // Posting the identical cart again with the same key returns the first sale's id instead
        // of recording a second sale.
        Assert.Equal(id, (await Body(await shop.Owner.PostAsJsonAsync(T + "/sales", Cart(3)))).GetProperty("id").GetGuid());
        // The same key with a different cart (4 waters) is a conflict, not a new sale.
        Assert.Equal(HttpStatusCode.Conflict, (await shop.Owner.PostAsJsonAsync(T + "/sales", Cart(4))).StatusCode);
        // Stock has dropped only once for the repeated cart: water 20 − 3 = 17, shake 10 − 2 = 8.
        Assert.Equal((17, 8), (await Stock(shop.Owner, water), await Stock(shop.Owner, shake)));

        // Split payment at the North till: 1500 by card plus 1000 in cash for a 2000 total leaves
        // 500 change. The sale is recorded against the cashier's branch and name.
        var card = await Body(await shop.North.PostAsJsonAsync(T + "/sales", new
        {
            items = new[] { new { productId = water, quantity = 2, unitPrice = 1000, discountAmount = 0 } },
            payments = new object[] { new { amount = 1500, method = 1, reference = "card-1" }, new { amount = 1000, method = 0 } }
        }));
        Assert.Equal((shop.NorthBranch, "North Till", 500m), (card.GetProperty("branchId").GetGuid(), card.GetProperty("cashierName").GetString(), card.GetProperty("changeDue").GetDecimal()));

        Assert.Equal("counter", (await Body(await shop.Owner.GetAsync($"{T}/sales/{id}"))).GetProperty("notes").GetString());
        var listed = (await Body(await shop.Owner.GetAsync(T + "/sales?search=counter"))).GetProperty("items").EnumerateArray().Select(s => s.GetProperty("id").GetGuid());
        Assert.Contains(id, listed);
        var after = await Body(await shop.Owner.GetAsync(T + "/sales/summary"));
        // Against the earlier summary: 2 new sales, 12400 + 2000 = 14400 in total, and 3 + 2 + 2 =
        // 7 items.
        Assert.Equal((2, 14400m, 7), (after.GetProperty("count").GetInt32() - before.GetProperty("count").GetInt32(),
            after.GetProperty("total").GetDecimal() - before.GetProperty("total").GetDecimal(), after.GetProperty("itemsCount").GetInt32() - before.GetProperty("itemsCount").GetInt32()));

        // The price on the till, the stock, the payment and the cash change are checked.
        Assert.Equal(HttpStatusCode.Conflict, (await shop.Owner.PostAsJsonAsync(T + "/sales", Sale(water, 1, 900, 1000))).StatusCode);
        // 9 shakes asked for when 8 remain gives 409. The previous case gives 409 because the till
        // price 900 differs from the catalogue price 1000.
        Assert.Equal(HttpStatusCode.Conflict, (await shop.Owner.PostAsJsonAsync(T + "/sales", Sale(shake, 9, 5000, 100000))).StatusCode);
        // 1500 paid for a 2000 total is too little. Next, a card payment of 5000 for 1000 is
        // refused because card cannot give change. Last, a 2000 discount on a 1000 sale is
        // refused.
        Assert.Equal(HttpStatusCode.BadRequest, (await shop.Owner.PostAsJsonAsync(T + "/sales", Sale(water, 2, 1000, 1500))).StatusCode);
        Assert.Equal(HttpStatusCode.BadRequest, (await shop.Owner.PostAsJsonAsync(T + "/sales", Sale(water, 1, 1000, 5000, method: 1))).StatusCode);
        Assert.Equal(HttpStatusCode.BadRequest, (await shop.Owner.PostAsJsonAsync(T + "/sales", Sale(water, 1, 1000, 1000, discount: 2000))).StatusCode);
        // 20 − 3 − 2 = 15: none of the refused sales took stock.
        Assert.Equal(15, await Stock(shop.Owner, water));
    }

    [Fact]
    public async Task ItemsAreReturnedOnceWithTheirStockAndMoney()
    {
        var shop = (await Gyms()).Plain;
        var water = await Product(shop.Owner, 1000, 10);
        var bar = await Product(shop.Owner, 2000, 10);
        var sale = await Body(await shop.Owner.PostAsJsonAsync(T + "/sales", new
        {
            items = new[] { new { productId = water, quantity = 4, unitPrice = 1000, discountAmount = 0 }, new { productId = bar, quantity = 2, unitPrice = 2000, discountAmount = 0 } },
            payments = new[] { new { amount = 8000, method = 0 } }
        }));
        var id = sale.GetProperty("id").GetGuid();
        // Maps each product to its sale-line id, because returns name the sale lines, not the
        // products.
        var lines = sale.GetProperty("items").EnumerateArray().ToDictionary(l => l.GetProperty("productId").GetGuid(), l => l.GetProperty("id").GetGuid());
        // The first return takes back 2 waters, put back on the shelf, and 1 bar that is not
        // restocked. Its own idempotency key lets it be posted again safely.
        var first = new { items = new object[] { new { saleItemId = lines[water], quantity = 2, restocked = true }, new { saleItemId = lines[bar], quantity = 1, restocked = false } },
            reason = "unopened", paymentMethod = 0, idempotencyKey = Id("return-") };

        // Reception may not post returns; here only the owner does.
        Assert.Equal(HttpStatusCode.Forbidden, (await shop.North.PostAsJsonAsync($"{T}/sales/{id}/returns", first)).StatusCode);
        var returned = await Body(await shop.Owner.PostAsJsonAsync($"{T}/sales/{id}/returns", first));
        // 2 × 1000 + 1 × 2000 = 4000 refunded, and status 1 while part of the sale remains.
        Assert.Equal((4000m, 1), (returned.GetProperty("returnedAmount").GetDecimal(), returned.GetProperty("status").GetInt32()));
        // Water 10 − 4 + 2 = 8. The bar stays at 10 − 2 = 8 because its line was not restocked.
        Assert.Equal((8, 8), (await Stock(shop.Owner, water), await Stock(shop.Owner, bar)));
        // Replaying the same key still shows a single return and 4000 refunded, and stock is
        // unchanged.
        var again = await Body(await shop.Owner.PostAsJsonAsync($"{T}/sales/{id}/returns", first));
        Assert.Equal((4000m, 1), (again.GetProperty("returnedAmount").GetDecimal(), again.GetProperty("returns").GetArrayLength()));
        Assert.Equal(8, await Stock(shop.Owner, water));

        // Only 1 bar is left to return, so asking for 2 is a conflict. The next request is refused
        // because payment method 9 is not accepted.
        Assert.Equal(HttpStatusCode.Conflict, (await shop.Owner.PostAsJsonAsync($"{T}/sales/{id}/returns", new { items = new[] { new { saleItemId = lines[bar], quantity = 2 } } })).StatusCode);
        Assert.Equal(HttpStatusCode.BadRequest, (await shop.Owner.PostAsJsonAsync($"{T}/sales/{id}/returns", new { items = new[] { new { saleItemId = lines[bar], quantity = 1 } }, paymentMethod = 9 })).StatusCode);
        var rest = await Body(await shop.Owner.PostAsJsonAsync($"{T}/sales/{id}/returns", new
        {
            items = new[] { new { saleItemId = lines[water], quantity = 2 }, new { saleItemId = lines[bar], quantity = 1 } }, paymentMethod = 1
        }));
        // The rest brings the refund to the full 8000, the net total to 0 and the status to 2.
        Assert.Equal((8000m, 0m, 2), (rest.GetProperty("returnedAmount").GetDecimal(), rest.GetProperty("netTotal").GetDecimal(), rest.GetProperty("status").GetInt32()));
        // These lines give no restocked flag, yet both products go back on the shelf: water 8 + 2
        // = 10, bar 8 + 1 = 9.
        Assert.Equal((10, 9), (await Stock(shop.Owner, water), await Stock(shop.Owner, bar)));
        // Nothing remains on the sale, so any further return is a conflict.
        Assert.Equal(HttpStatusCode.Conflict, (await shop.Owner.PostAsJsonAsync($"{T}/sales/{id}/returns", new { items = new[] { new { saleItemId = lines[water], quantity = 1 } } })).StatusCode);
    }

    [Fact]
    public async Task BranchStockIsAdjustedTransferredReversedAndSoldPerBranch()
    {
        var (plain, shop) = await Gyms();
        // The plain gym never enabled branch inventory, so branch operations in it return 409.
        Assert.False((await Body(await plain.Owner.GetAsync(T + "/inventory/configuration"))).GetProperty("enabled").GetBoolean());
        Assert.Equal(HttpStatusCode.Conflict, (await plain.Owner.PostAsJsonAsync(T + "/inventory/adjust", Operation(Guid.NewGuid(), await Product(plain.Owner, 1), plain.Main, null, 1, 0))).StatusCode);
        Assert.True((await Body(await shop.Owner.GetAsync(T + "/inventory/configuration"))).GetProperty("enabled").GetBoolean());
        Assert.Equal(HttpStatusCode.BadRequest, (await shop.Owner.PostAsJsonAsync(T + "/inventory/enable", new { openingBranchId = shop.Main, confirmed = false })).StatusCode);
        // Inventory is already on, so enabling it again, even at another branch, is a conflict.
        Assert.Equal(HttpStatusCode.Conflict, (await shop.Owner.PostAsJsonAsync(T + "/inventory/enable", new { openingBranchId = shop.NorthBranch, confirmed = true })).StatusCode);
        Assert.Equal(2, (await Body(await shop.Owner.GetAsync(T + "/inventory/branches"))).GetArrayLength());
        // The owner sees both branches, while reception sees only North, the branch it is bound
        // to.
        Assert.Equal(shop.NorthBranch, Assert.Single((await Body(await shop.North.GetAsync(T + "/inventory/branches"))).EnumerateArray()).GetProperty("id").GetGuid());

        // Stock belongs to branches now: no opening stock without a branch, no catalogue adjustment.
        Assert.Equal(HttpStatusCode.BadRequest, (await shop.Owner.PostAsJsonAsync(T + "/products", new { name = "X", price = 1, costPrice = 1, taxRate = 0, stockQuantity = 5 })).StatusCode);
        var water = await Product(shop.Owner, 1000);
        // With inventory per branch, adjusting the product's own stock is refused; stock moves
        // through /inventory instead.
        Assert.Equal(HttpStatusCode.Conflict, (await shop.Owner.PostAsJsonAsync($"{T}/products/{water}/stock-adjust", new { delta = 1 })).StatusCode);

        var count = Guid.NewGuid();
        // Adds 30 at Main against version 0, which raises Main's version to 1. Replaying the same
        // request id is reported as a duplicate and not applied again.
        Assert.False((await Body(await shop.Owner.PostAsJsonAsync(T + "/inventory/adjust", Operation(count, water, shop.Main, null, 30, 0)))).GetProperty("duplicate").GetBoolean());
        Assert.True((await Body(await shop.Owner.PostAsJsonAsync(T + "/inventory/adjust", Operation(count, water, shop.Main, null, 30, 0)))).GetProperty("duplicate").GetBoolean());
        // The next two requests are refused: version 0 is now stale, and −31 from 30 would go
        // below zero even with the right version.
        Assert.Equal(HttpStatusCode.Conflict, (await shop.Owner.PostAsJsonAsync(T + "/inventory/adjust", Operation(Guid.NewGuid(), water, shop.Main, null, 1, 0))).StatusCode);
        Assert.Equal(HttpStatusCode.Conflict, (await shop.Owner.PostAsJsonAsync(T + "/inventory/adjust", Operation(Guid.NewGuid(), water, shop.Main, null, -31, 1))).StatusCode);
        var first = Guid.NewGuid();
        // Each transfer quotes Main's current version: 1, then 2. Main ends at 15 units, version
        // 3, and North at 15 units, version 2.
        await Body(await shop.Owner.PostAsJsonAsync(T + "/inventory/transfer", Operation(first, water, shop.Main, shop.NorthBranch, 10, 1)));
        var second = Guid.NewGuid();
        await Body(await shop.Owner.PostAsJsonAsync(T + "/inventory/transfer", Operation(second, water, shop.Main, shop.NorthBranch, 5, 2)));
        // Moving stock from a branch to itself is rejected. Next, 16 is more than Main's 15, and
        // reception may not move stock.
        Assert.Equal(HttpStatusCode.BadRequest, (await shop.Owner.PostAsJsonAsync(T + "/inventory/transfer", Operation(Guid.NewGuid(), water, shop.Main, shop.Main, 1, 3))).StatusCode);
        Assert.Equal(HttpStatusCode.Conflict, (await shop.Owner.PostAsJsonAsync(T + "/inventory/transfer", Operation(Guid.NewGuid(), water, shop.Main, shop.NorthBranch, 16, 3))).StatusCode);
        Assert.Equal(HttpStatusCode.Forbidden, (await shop.North.PostAsJsonAsync(T + "/inventory/transfer", Operation(Guid.NewGuid(), water, shop.NorthBranch, shop.Main, 1, 2))).StatusCode);
        // expectedVersion 2 matches North's version, the branch the 5 units are taken back from.
        await Body(await shop.Owner.PostAsJsonAsync($"{T}/inventory/transfers/{second}/reverse", new { requestId = Guid.NewGuid(), expectedVersion = 2, reason = "wrong branch" }));
        // A reversed transfer can't be reversed again, and the adjustment's id is not a transfer,
        // so it is not found.
        Assert.Equal(HttpStatusCode.Conflict, (await shop.Owner.PostAsJsonAsync($"{T}/inventory/transfers/{second}/reverse", new { requestId = Guid.NewGuid(), expectedVersion = 3, reason = "again" })).StatusCode);
        Assert.Equal(HttpStatusCode.NotFound, (await shop.Owner.PostAsJsonAsync($"{T}/inventory/transfers/{count}/reverse", new { requestId = Guid.NewGuid(), expectedVersion = 0, reason = "x" })).StatusCode);
        // Main 30 − 10 − 5 + 5 = 20 at version 4; North 10 + 5 − 5 = 10 at version 3. The
        // product's stockQuantity is the 30 held across both branches.
        Assert.Equal(((20, 4), (10, 3)), (await Balance(shop.Owner, shop.Main, water), await Balance(shop.Owner, shop.NorthBranch, water)));
        Assert.Equal(30, await Stock(shop.Owner, water));

        // Filters balances by North and by the product's own name, which is unique thanks to Id,
        // so exactly one row comes back.
        var rows = (await Body(await shop.Owner.GetAsync($"{T}/inventory/balances?branchId={shop.NorthBranch}&search=" + Uri.EscapeDataString((await Body(await shop.Owner.GetAsync($"{T}/products/{water}"))).GetProperty("name").GetString()!))))
            .GetProperty("rows");
        Assert.Equal(10, Assert.Single(rows.EnumerateArray()).GetProperty("quantity").GetInt32());
        // Reception may read North's balances but not Main's.
        Assert.Equal(HttpStatusCode.Forbidden, (await shop.North.GetAsync($"{T}/inventory/balances?branchId={shop.Main}")).StatusCode);
        // Operations are listed newest first. The replayed adjustment appears once.
        var kinds = (await Body(await shop.Owner.GetAsync(T + "/inventory/operations"))).GetProperty("rows").EnumerateArray()
            .Where(o => o.GetProperty("productId").GetGuid() == water).Select(o => o.GetProperty("kind").GetString());
        Assert.Equal(new[] { "TransferReversal", "Transfer", "Transfer", "Adjustment" }, kinds);
        // North's movements, newest first: the two incoming transfers, then the reversal taking 5
        // back out.
        var moves = (await Body(await shop.North.GetAsync($"{T}/inventory/movements?productId={water}"))).GetProperty("rows").EnumerateArray()
            .Select(m => (m.GetProperty("kind").GetString(), m.GetProperty("delta").GetInt32()));
        Assert.Equal(new (string?, int)[] { ("TransferReversalOut", -5), ("TransferIn", 5), ("TransferIn", 10) }, moves);

        // A sale draws on the till's branch; the owner, bound to none, may not sell, and a return restocks the selling branch.
        Assert.Equal(HttpStatusCode.BadRequest, (await shop.Owner.PostAsJsonAsync(T + "/sales", Sale(water, 1, 1000, 1000))).StatusCode);
        // North holds 10, so a sale of 11 at its till is a conflict.
        Assert.Equal(HttpStatusCode.Conflict, (await shop.North.PostAsJsonAsync(T + "/sales", Sale(water, 11, 1000, 11000))).StatusCode);
        var sale = await Body(await shop.North.PostAsJsonAsync(T + "/sales", Sale(water, 4, 1000, 4000)));
        Assert.Equal(shop.NorthBranch, sale.GetProperty("stockBranchId").GetGuid());
        // The sale of 4 came from North (10 → 6) and left Main at 20.
        Assert.Equal((6, 20), ((await Balance(shop.Owner, shop.NorthBranch, water)).Quantity, (await Balance(shop.Owner, shop.Main, water)).Quantity));
        var line = sale.GetProperty("items")[0].GetProperty("id").GetGuid();
        // The return may not send stock to a branch other than the selling one. Without that field
        // it restocks North, 6 → 7.
        Assert.Equal(HttpStatusCode.BadRequest, (await shop.Owner.PostAsJsonAsync($"{T}/sales/{sale.GetProperty("id")}/returns", new { items = new[] { new { saleItemId = line, quantity = 1 } }, stockReturnBranchId = shop.Main })).StatusCode);
        await Body(await shop.Owner.PostAsJsonAsync($"{T}/sales/{sale.GetProperty("id")}/returns", new { items = new[] { new { saleItemId = line, quantity = 1 } } }));
        Assert.Equal(7, (await Balance(shop.Owner, shop.NorthBranch, water)).Quantity);
    }

    [Fact]
    public async Task APurchaseReceivesStockIsPaidAndIsReversedOnce()
    {
        // Purchases need branch inventory, so the plain gym's purchase is refused with 409 and the
        // rest runs in the branched gym.
        var (plain, shop) = await Gyms();
        var supplier = await Supplier(shop.Owner, Id("Aqua "));
        var water = await Product(shop.Owner, 1000);
        var bar = await Product(shop.Owner, 2000);
        Assert.Equal(HttpStatusCode.Conflict, (await plain.Owner.PostAsJsonAsync(T + "/purchases", Purchase(Guid.NewGuid(), plain.Main, await Supplier(plain.Owner, "S"), null, (await Product(plain.Owner, 1), 1, 1)))).StatusCode);

        var id = Guid.NewGuid();
        var reference = Id("INV-");
        var body = Purchase(id, shop.Main, supplier, reference, (water, 24, 400), (bar, 10, 1100));
        var received = await Body(await shop.Owner.PostAsJsonAsync(T + "/purchases", body));
        // Total 24 × 400 + 10 × 1100 + 1000 delivery = 21600.
        Assert.Equal(("IQD", 21600m, "Received", 2), (received.GetProperty("currency").GetString(), received.GetProperty("total").GetDecimal(),
            received.GetProperty("status").GetString(), received.GetProperty("lines").GetArrayLength()));
        // Posting the same body with the same requestId returns the existing purchase.
        Assert.Equal(id, (await Body(await shop.Owner.PostAsJsonAsync(T + "/purchases", body))).GetProperty("id").GetGuid());
        // The products are new, so Main's balances equal the received quantities.
        Assert.Equal((24, 10), ((await Balance(shop.Owner, shop.Main, water)).Quantity, (await Balance(shop.Owner, shop.Main, bar)).Quantity));
        // The supplier reference INV-… is already used for this supplier, so a new purchase with
        // it conflicts. The next purchase is refused because unit cost 1.234 has three decimals.
        Assert.Equal(HttpStatusCode.Conflict, (await shop.Owner.PostAsJsonAsync(T + "/purchases", Purchase(Guid.NewGuid(), shop.Main, supplier, reference, (water, 1, 1)))).StatusCode);
        Assert.Equal(HttpStatusCode.BadRequest, (await shop.Owner.PostAsJsonAsync(T + "/purchases", Purchase(Guid.NewGuid(), shop.Main, supplier, null, (water, 1, 1.234m)))).StatusCode);
        Assert.Equal(HttpStatusCode.Forbidden, (await shop.North.PostAsJsonAsync(T + "/purchases", body)).StatusCode);
        // A second purchase for North: 2 × 500 + 1000 = 2000. It is used below to check the
        // reversal needs stock on hand.
        var other = await Body(await shop.Owner.PostAsJsonAsync(T + "/purchases", Purchase(Guid.NewGuid(), shop.NorthBranch, supplier, null, (water, 2, 500))));
        var listed = (await Body(await shop.Owner.GetAsync($"{T}/purchases?supplierId={supplier}"))).GetProperty("items").EnumerateArray().Select(p => p.GetProperty("id").GetGuid());
        // Purchases filtered by supplier come back newest first.
        Assert.Equal(new[] { other.GetProperty("id").GetGuid(), id }, listed);

        // method may be given by name ("Cash") as well as by number.
        var payment = new { requestId = Guid.NewGuid(), amount = 10000, method = "Cash", reference = "receipt 7" };
        var paid = await Body(await shop.Owner.PostAsJsonAsync($"{T}/purchases/{id}/payments", payment));
        Assert.True((await Body(await shop.Owner.PostAsJsonAsync($"{T}/purchases/{id}/payments", payment))).GetProperty("duplicate").GetBoolean());
        await Body(await shop.Owner.PostAsJsonAsync($"{T}/purchases/{id}/payments", new { requestId = Guid.NewGuid(), amount = 5000, method = 2 }));
        // 21600 − 10000 − 5000 leaves 6600, so paying 6601 is more than is owed. After that,
        // method 7 is refused.
        Assert.Equal(HttpStatusCode.Conflict, (await shop.Owner.PostAsJsonAsync($"{T}/purchases/{id}/payments", new { requestId = Guid.NewGuid(), amount = 6601, method = 0 })).StatusCode);
        Assert.Equal(HttpStatusCode.BadRequest, (await shop.Owner.PostAsJsonAsync($"{T}/purchases/{id}/payments", new { requestId = Guid.NewGuid(), amount = 1, method = 7 })).StatusCode);
        var read = await Body(await shop.Owner.GetAsync($"{T}/purchases/{id}"));
        Assert.Equal((2, 15000m, 6600m), (read.GetProperty("payments").GetArrayLength(), read.GetProperty("pendingPaid").GetDecimal(), read.GetProperty("unpaidBalance").GetDecimal()));
        // Each payment is tied to an expense. The first payment's expenseId is found among the
        // purchase's payments.
        Assert.Contains(read.GetProperty("payments").EnumerateArray(), p => p.GetProperty("expenseId").GetGuid() == paid.GetProperty("expenseId").GetGuid());

        // Reversal takes the received stock back out (so it needs it on hand) and voids the pending payments.
        await Body(await shop.North.PostAsJsonAsync(T + "/sales", Sale(water, 2, 1000, 2000)));
        var reverse = new { requestId = Guid.NewGuid(), reason = "returned to supplier" };
        Assert.Equal(HttpStatusCode.Conflict, (await shop.Owner.PostAsJsonAsync($"{T}/purchases/{other.GetProperty("id")}/reverse", reverse)).StatusCode);
        Assert.Equal(HttpStatusCode.BadRequest, (await shop.Owner.PostAsJsonAsync($"{T}/purchases/{id}/reverse", new { requestId = Guid.NewGuid(), reason = " " })).StatusCode);
        // The first reversal is applied, and replaying the same requestId reports a duplicate. A
        // new request to reverse again, or a payment afterwards, is a conflict.
        Assert.False((await Body(await shop.Owner.PostAsJsonAsync($"{T}/purchases/{id}/reverse", reverse))).GetProperty("duplicate").GetBoolean());
        Assert.True((await Body(await shop.Owner.PostAsJsonAsync($"{T}/purchases/{id}/reverse", reverse))).GetProperty("duplicate").GetBoolean());
        Assert.Equal(HttpStatusCode.Conflict, (await shop.Owner.PostAsJsonAsync($"{T}/purchases/{id}/reverse", new { requestId = Guid.NewGuid(), reason = "again" })).StatusCode);
        Assert.Equal(HttpStatusCode.Conflict, (await shop.Owner.PostAsJsonAsync($"{T}/purchases/{id}/payments", new { requestId = Guid.NewGuid(), amount = 1, method = 0 })).StatusCode);
        var reversed = await Body(await shop.Owner.GetAsync($"{T}/purchases/{id}"));
        Assert.Equal(("Reversed", 0m), (reversed.GetProperty("status").GetString(), reversed.GetProperty("payableBalance").GetDecimal()));
        Assert.All(reversed.GetProperty("payments").EnumerateArray(), p => Assert.True(p.GetProperty("voided").GetBoolean()));
        // Main's water and bar came only from this purchase, so the reversal leaves 0 of each.
        Assert.Equal((0, 0), ((await Balance(shop.Owner, shop.Main, water)).Quantity, (await Balance(shop.Owner, shop.Main, bar)).Quantity));
    }

    [Fact]
    public async Task SuppliersAreKeptAndOweWhatTheirPurchasesLeaveUnpaid()
    {
        // Purchases are needed for supplier balances, so this uses the branched gym.
        var shop = (await Gyms()).Branched;
        var requestId = Guid.NewGuid();
        var name = Id("Nutri ");
        var created = await Body(await shop.Owner.PostAsJsonAsync(T + "/suppliers", new { requestId, version = 0, name, phone = "07701234567" }));
        // The local phone number is stored as "+964…", and a new supplier starts at version 1.
        Assert.Equal(("+9647701234567", 1), (created.GetProperty("phone").GetString(), created.GetProperty("version").GetInt32()));
        // Replaying the same requestId with the same body returns the created supplier still at
        // version 1. With a different name it conflicts, and an empty Guid is refused.
        Assert.Equal(1, (await Body(await shop.Owner.PostAsJsonAsync(T + "/suppliers", new { requestId, version = 0, name, phone = "07701234567" }))).GetProperty("version").GetInt32());
        Assert.Equal(HttpStatusCode.Conflict, (await shop.Owner.PostAsJsonAsync(T + "/suppliers", new { requestId, version = 0, name = "Other" })).StatusCode);
        Assert.Equal(HttpStatusCode.BadRequest, (await shop.Owner.PostAsJsonAsync(T + "/suppliers", new { requestId = Guid.Empty, version = 0, name = "X" })).StatusCode);
        var other = await Supplier(shop.Owner, Id("Zeta "));

        // The supplier's id is its requestId. The update quotes version 1 and raises it to 2, so
        // repeating version 1 afterwards is a conflict.
        var updated = await Body(await shop.Owner.PutAsJsonAsync($"{T}/suppliers/{requestId}", new { requestId, version = 1, name = name + " Ltd", address = "Erbil" }));
        Assert.Equal(("Erbil", 2), (updated.GetProperty("address").GetString(), updated.GetProperty("version").GetInt32()));
        Assert.Equal(HttpStatusCode.Conflict, (await shop.Owner.PutAsJsonAsync($"{T}/suppliers/{requestId}", new { requestId, version = 1, name })).StatusCode);
        Assert.Equal(HttpStatusCode.NotFound, (await shop.Owner.PutAsJsonAsync($"{T}/suppliers/{Guid.NewGuid()}", new { requestId, version = 1, name })).StatusCode);
        // Reception may not see suppliers.
        Assert.Equal(HttpStatusCode.Forbidden, (await shop.North.GetAsync(T + "/suppliers")).StatusCode);
        var found = await Body(await shop.Owner.GetAsync(T + "/suppliers?search=" + Uri.EscapeDataString(name)));
        Assert.Equal(requestId, Assert.Single(found.GetProperty("list").EnumerateArray()).GetProperty("id").GetGuid());
        Assert.Contains((await Body(await shop.Owner.GetAsync(T + "/suppliers"))).GetProperty("list").EnumerateArray(), s => s.GetProperty("id").GetGuid() == other);

        var product = await Product(shop.Owner, 100);
        // IQD purchase: 10 × 900 + 1000 delivery = 10000.
        var iqd = (await Body(await shop.Owner.PostAsJsonAsync(T + "/purchases", Purchase(Guid.NewGuid(), shop.Main, requestId, null, (product, 10, 900))))).GetProperty("id").GetGuid();
        // The USD purchase sets delivery to 0, so its total is 2 × 7.5 = 15. Totals are kept per
        // currency.
        await Body(await shop.Owner.PostAsJsonAsync(T + "/purchases", new { requestId = Guid.NewGuid(), branchId = shop.Main, supplierId = requestId, currency = "USD", deliveryCost = 0, receivedConfirmed = true,
            lines = new[] { new { productId = product, quantity = 2, unitCost = 7.5m } } }));
        await Body(await shop.Owner.PostAsJsonAsync($"{T}/purchases/{iqd}/payments", new { requestId = Guid.NewGuid(), amount = 4000, method = 0 }));
        var balance = (await Body(await shop.Owner.GetAsync($"{T}/suppliers/{requestId}/balance"))).EnumerateArray()
            .ToDictionary(b => b.GetProperty("currency").GetString()!, b => (b.GetProperty("total").GetDecimal(), b.GetProperty("pending").GetDecimal(), b.GetProperty("due").GetDecimal()));
        // Payments are expense requests: pending until approved, so the amount due stays the purchases' total.
        Assert.Equal((10000m, 4000m, 10000m), balance["IQD"]);
        Assert.Equal((15m, 0m, 15m), balance["USD"]);
        // A supplier with no purchases returns an empty balance list, while an unknown supplier
        // returns 404.
        Assert.Empty((await Body(await shop.Owner.GetAsync($"{T}/suppliers/{other}/balance"))).EnumerateArray());
        Assert.Equal(HttpStatusCode.NotFound, (await shop.Owner.GetAsync($"{T}/suppliers/{Guid.NewGuid()}/balance")).StatusCode);
    }
}
