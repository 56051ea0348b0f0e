#!/usr/bin/env bash
# Starts the program here: the SQL Server stand-in (stubs/SqlServer on 127.0.0.1:14330, so the Docker demo container can have 1433; login and data
# folder in its sqlserver.json) and the app through the BlazorWebView host on http://127.0.0.1:5080/
# (pass --port N to change it). Ctrl+C stops both.
set -euo pipefail
cd "$(dirname "$0")/../.."
dotnet build stubs/SqlServer/Sydara.SqlServer.csproj -nologo -v q -clp:ErrorsOnly
dotnet build stubs/BlazorWebView/Host/Sydara.Maui.Host.csproj -nologo -v q -clp:ErrorsOnly
dotnet stubs/SqlServer/bin/Debug/net10.0/Sydara.SqlServer.dll --port 14330 --database Sydara &
sql=$!
trap 'kill $sql 2>/dev/null' EXIT
cd stubs/BlazorWebView/Host
dotnet bin/Debug/net10.0/Sydara.Maui.Host.dll "$@"
