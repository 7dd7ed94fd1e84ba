/*
 * Starts the CyveTor server with the ConnectWise PSA plug-in and header sign-in.
 */
using CyveTor.Server.Plugins.ConnectWisePSA;
using Oblatix.CyveTor.Server;
using Oblatix.CyveTor.Server.Host.SignIn;

var app = ServerApplication.Create(args, [new ConnectWisePsaPlugin()], services => services.AddHeaderSignIn());
app.Run();

public partial class Program;
