#!/usr/bin/env bash
# Compila e inicia o launcher contra o servidor de atualizacao substituto (stubs/Servidor),
# que serve o cliente de amostra (stubs/amostra, com o cliente substituto em bin/client.exe).
# Grava a chave "urlManifesto" no launcher.json. Uso: bash stubs/iniciar.sh [--jogar]
set -e
cd "$(dirname "$0")/.."
porta=${PORTA:-8765}
dotnet build -c Release src/EvneMex.csproj -nologo -v q
dotnet build -c Release stubs/Servidor/Servidor.csproj -nologo -v q
dados=${XDG_DATA_HOME:-$HOME/.local/share}/Solnovan
mkdir -p "$dados"
echo "{\"urlManifesto\":\"http://127.0.0.1:$porta/client/manifest.json\"}" > "$dados/launcher.json"
mono stubs/Servidor/bin/Release/net48/Servidor.exe stubs/amostra "$porta" "$(date +%Y.%m.%d)-0001" --se-faltar options.txt &
servidor=$!
trap 'kill $servidor' EXIT
sleep 1
mono src/bin/Release/net48/EvneMex.exe "$@"
