// Runs the example host through its three steps in the required order.
var host = new Example.Host();
host.LoadPlugin();
host.StartGame();
host.PrintSkins();
