// ClonetConsole: shows the module state and drives Start, Stop and Transfer now through the Web API.
function showState(text) {
    var state = JSON.parse(text);
    document.getElementById("moduleState").textContent = state.moduleState;
    document.getElementById("lastConnection").textContent = state.lastConnection ? new Date(state.lastConnection).toLocaleString() : "-";
    document.getElementById("start").disabled = !state.canRun;
    document.getElementById("stop").disabled = !state.canStop;
    document.getElementById("transfer").disabled = !state.canTransfer;
}

function call(method, action) {
    return fetch("/api/" + action, { method: method }).then(function (r) { return r.json(); }).then(showState);
}

document.getElementById("start").onclick = function () { call("POST", "Start"); };
document.getElementById("stop").onclick = function () { call("POST", "Stop"); };
document.getElementById("transfer").onclick = function () { call("POST", "Transfer"); };
call("GET", "GetServiceState");
