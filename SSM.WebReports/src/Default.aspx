<%@ Page Language="C#" AutoEventWireup="true" Inherits="SSM.WebReports.Default_aspx" %>
<!DOCTYPE html>
<html>
<head runat="server">
    <title></title>
    <style type="text/css">
        body { font-family: sans-serif; }
        .gauge { display: inline-block; width: 160px; margin: 8px; text-align: center; }
        .gauge-bar { height: 14px; border: 1px solid #888; }
        .gauge-fill { height: 100%; width: 0; background: #4a8; }
        .error { color: #b00; }
    </style>
</head>
<body>
    <form id="FormReport" runat="server">
        <asp:ScriptManager ID="ScriptManagerReport" runat="server" />
        <asp:UpdatePanel ID="UpdatePanelLoad" runat="server">
            <ContentTemplate>
                <asp:Timer ID="TimerRefreshLoad" runat="server" OnTick="TimerRefreshLoad_Tick" />
                <h2>Server</h2>
                <p>Name: <asp:Label ID="LblInfoServerName" runat="server" /></p>
                <p>Processor: <asp:Label ID="LblInfoProcessor" runat="server" /></p>
                <p>Memory: <asp:Label ID="LblInfoMemory" runat="server" /></p>
                <p>Disk: <asp:Label ID="LblInfoDisk" runat="server" /></p>
                <p>Platform: <asp:Label ID="LblInfoPlatform" runat="server" /></p>
                <h2>Resources</h2>
                <p>Free memory: <asp:Label ID="LblFreeMemoryValue" runat="server" /></p>
                <p>TCP connections: <asp:Label ID="LblTcpConnectionsValue" runat="server" /></p>
                <p>Running processes: <asp:Label ID="LblRunningProcessesValue" runat="server" /></p>
                <asp:Panel ID="PanError" runat="server" CssClass="error">
                    <h2>Errors</h2>
                </asp:Panel>
            </ContentTemplate>
        </asp:UpdatePanel>

        <h2>Load</h2>
        <div class="gauge" id="gaugeCpu"><div class="gauge-label"></div><div class="gauge-bar"><div class="gauge-fill"></div></div><div class="gauge-value"></div></div>
        <div class="gauge" id="gaugeMemory"><div class="gauge-label"></div><div class="gauge-bar"><div class="gauge-fill"></div></div><div class="gauge-value"></div></div>
        <div class="gauge" id="gaugeDisk"><div class="gauge-label"></div><div class="gauge-bar"><div class="gauge-fill"></div></div><div class="gauge-value"></div></div>
        <div class="gauge" id="gaugeNetwork"><div class="gauge-label"></div><div class="gauge-bar"><div class="gauge-fill"></div></div><div class="gauge-value"></div></div>
        <script type="text/javascript">
            function Gauge(id) {
                var element = document.getElementById(id);
                var part = function (name) { return element.getElementsByClassName(name)[0]; };
                return {
                    fill: part('gauge-fill'),
                    value: part('gauge-value'),
                    label: { setText: function (text) { part('gauge-label').innerHTML = text; } }
                };
            }

            function SetGaugeValue(gauge, value) {
                gauge.fill.style.width = Math.max(0, Math.min(100, value)) + '%';
                gauge.value.innerHTML = value + '%';
            }

            var gaugeCpu = Gauge('gaugeCpu');
            var gaugeMemory = Gauge('gaugeMemory');
            var gaugeDisk = Gauge('gaugeDisk');
            var gaugeNetwork = Gauge('gaugeNetwork');
        </script>

        <h2>Uptime</h2>
        <asp:Panel ID="PanUptimeMonitoring" runat="server">
            <p>Last restart: <asp:Literal ID="LitLastRestartValue" runat="server" /></p>
            <asp:Literal ID="LitUptimeStats" runat="server" />
            <asp:Panel ID="PanServiceUptime" runat="server">
                <p>No uptime statistics are set up.</p>
            </asp:Panel>
        </asp:Panel>
    </form>
</body>
</html>
