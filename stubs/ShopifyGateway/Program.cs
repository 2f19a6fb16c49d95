// Stand-in for the Shopify gateway service: the program entry; see ShopifyGatewayApp and README.md.

var app = ShopifyGateway.ShopifyGatewayApp.Build(args);
await app.RunAsync();
