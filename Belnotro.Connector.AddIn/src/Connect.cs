/*
 * Connects the add-in to MS Project through two COM contracts. OnConnection builds the host from
 * the Project application and hooks its Changed event to ribbon invalidation, so Office asks every
 * get callback again. The ribbon callbacks read the host's state or call into it. While no host
 * exists (before start, after a failed start, or after shutdown), each callback answers with a
 * fixed fallback. Disconnection and begin-shutdown both end in Shutdown.
 */
using System;
using System.Runtime.InteropServices;
using Extensibility;
using Microsoft.Office.Core;

namespace Belnotro.Connector.AddIn;

/// <summary>
/// The add-in's COM-visible entry object: MS Project creates it, hands it its Application in
/// OnConnection (which starts <see cref="AddInHost"/>) and asks it for the belnotro ribbon tab, whose
/// callbacks bind each control to the host's public members.
/// </summary>
[ComVisible(true)]
[Guid("5C0F3B8E-7A51-4E2B-9D3C-2B6A1E4F8D71")]
[ProgId("Belnotro.Connector.AddIn")]
[ClassInterface(ClassInterfaceType.AutoDispatch)]
public sealed class Connect : IDTExtensibility2, IRibbonExtensibility
{
    /// <summary>
    /// Null before OnConnection, after a failed start and after Shutdown; every callback checks it
    /// before use.
    /// </summary>
    private AddInHost? _host;
    /// <summary>
    /// Set only by Ribbon_Load, so it can still be null when the host first raises Changed.
    /// </summary>
    private IRibbonUI? _ribbon;

    public void OnConnection(object Application, ext_ConnectMode ConnectMode, object AddInInst, ref Array custom)
    {
        try
        {
            // The cast throws if Application is not a Project application; the catch then logs
            // through the static logger, since no host instance exists yet.
            _host = new AddInHost((Microsoft.Office.Interop.MSProject.Application)Application);
            // The lambda reads _ribbon when the event fires, not now, so a ribbon loaded after
            // connection is still invalidated.
            _host.Changed += () => _ribbon?.Invalidate();
        }
        catch (Exception ex) { AddInHost.LogStatic("add-in: start failed: " + ex); }
    }

    public void OnDisconnection(ext_DisconnectMode RemoveMode, ref Array custom) => Shutdown();

    public void OnAddInsUpdate(ref Array custom) { }

    public void OnStartupComplete(ref Array custom) { }

    public void OnBeginShutdown(ref Array custom) => Shutdown();

    private void Shutdown()
    {
        // Clearing the field before disposing means a second call, such as OnDisconnection after
        // OnBeginShutdown, finds null and disposes nothing twice.
        var host = _host;
        _host = null;
        host?.Dispose();
    }

    /// <summary>
    /// Returns the same markup whatever RibbonID Office passes.
    /// </summary>
    public string GetCustomUI(string RibbonID) => RibbonXml;

    private const string RibbonXml = """
        <customUI xmlns="http://schemas.microsoft.com/office/2009/07/customui" onLoad="Ribbon_Load">
          <ribbon>
            <tabs>
              <tab id="belnotro" label="belnotro">
                <group id="belnotroConnection" label="Connection">
                  <button id="status" size="large" getLabel="Status_GetLabel" getSupertip="Status_GetSupertip" onAction="Status_OnAction" />
                  <button id="signIn" label="Sign in" getVisible="SignIn_GetVisible" onAction="SignIn_OnAction" />
                  <button id="signOut" getLabel="SignOut_GetLabel" getVisible="SignOut_GetVisible" onAction="SignOut_OnAction" />
                  <toggleButton id="readOnly" label="Read-only" getPressed="ReadOnly_GetPressed" onAction="ReadOnly_OnAction" />
                </group>
                <group id="belnotroApp" label="belnotro">
                  <button id="openBelnotro" label="Open belnotro" onAction="OpenBelnotro_OnAction" />
                  <button id="update" getLabel="Update_GetLabel" getVisible="Update_GetVisible" onAction="Update_OnAction" />
                </group>
              </tab>
            </tabs>
          </ribbon>
        </customUI>
        """;

    // Ribbon callbacks, named in RibbonXml; Office calls them by name.
    public void Ribbon_Load(IRibbonUI ribbonUI) => _ribbon = ribbonUI;

    public string Status_GetLabel(IRibbonControl control) => _host?.StatusText ?? "Not started";
    public string Status_GetSupertip(IRibbonControl control) => _host?.StatusSupertip ?? "";
    public void Status_OnAction(IRibbonControl control) => _host?.OpenLog();

    public bool SignIn_GetVisible(IRibbonControl control) => _host?.CanSignIn ?? false;
    public void SignIn_OnAction(IRibbonControl control) => _host?.SignIn();

    public string SignOut_GetLabel(IRibbonControl control) => _host?.SignOutLabel ?? "Sign out";
    public bool SignOut_GetVisible(IRibbonControl control) => _host?.CanSignOut ?? false;
    public void SignOut_OnAction(IRibbonControl control) => _host?.SignOut();

    public bool ReadOnly_GetPressed(IRibbonControl control) => _host?.ReadOnly ?? false;
    /// <summary>
    /// Office passes the toggle's new state; with no host the press is dropped, and getPressed
    /// keeps answering false.
    /// </summary>
    public void ReadOnly_OnAction(IRibbonControl control, bool pressed)
    {
        if (_host is not null) _host.ReadOnly = pressed;
    }

    public void OpenBelnotro_OnAction(IRibbonControl control) => _host?.OpenBelnotro();

    public string Update_GetLabel(IRibbonControl control) => _host?.UpdateLabel ?? "";
    public bool Update_GetVisible(IRibbonControl control) => _host?.UpdateVisible ?? false;
    public void Update_OnAction(IRibbonControl control) => _host?.Update();
}
