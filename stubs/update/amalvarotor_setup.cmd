@rem Stand-in for the vendor's silent AmalvaRotor setup: Updater runs it as "/S /D=<folder>"; it just exits.
@exit /b 0
