using Oblatix.CyveTor.Server;
using Oblatix.CyveTor.Server.Host.SignIn;

var app = ServerApplication.Create(args, [], services => services.AddHeaderSignIn());
app.Run();

public partial class Program;
