// Stand-in for the company's administration panel: serves http://127.0.0.1:5080/browser-admin/ until stopped.
await BrowserSeguro.Panel.AdminPanel.Start().WaitForShutdownAsync();
