@echo off
rem Starts the migration web UI (http://127.0.0.1:5088/). Close this window to stop it.
cd /d "%~dp0"
dotnet run --project src/Portal.SharePoint.Migrate -- ui %*
