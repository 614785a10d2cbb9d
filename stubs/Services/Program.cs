// Stand-in for the outside services the site calls: MercadoPago's API (/mercadopago), Prisma's Decidir API
// (/prisma) and Evolution's API (/evolution). They are payment and game servers that can't be had here; this
// one plain program answers on 127.0.0.1:8091 in their JSON. Nothing is paid unless the caller's own request
// asks for it (see each part's file).
var builder = WebApplication.CreateBuilder(args);
builder.Logging.ClearProviders();
var app = builder.Build();
Prisma.Map(app);
Evolution.Map(app);
MercadoPago.Map(app);

app.Run("http://127.0.0.1:" + (Environment.GetEnvironmentVariable("SERVICES_PORT") ?? "8091"));
