# Stand-in for Windows' Appx module: Add-AppxPackage checks that the package and its
# dependencies are files beside the current location and reports what it would register.
function Add-AppxPackage
{
    param([string]$Path, [string[]]$DependencyPath)
    foreach ($file in @($Path) + $DependencyPath)
    {
        if (-not (Test-Path -LiteralPath (Join-Path (Get-Location) $file) -PathType Leaf))
        {
            Write-Error "Add-AppxPackage: package not found: $file"
            return
        }
    }
    "Registered $Path with dependencies $($DependencyPath -join ', ')"
}
