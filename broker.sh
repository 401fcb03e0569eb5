#!/usr/bin/env bash
# Installs the RabbitMQ broker (Debian's rabbitmq-server) when missing, starts it when not running,
# and waits until it is up. Safe to run again.
set -e
if ! command -v rabbitmq-server >/dev/null 2>&1; then
  apt-get update
  DEBIAN_FRONTEND=noninteractive apt-get install -y rabbitmq-server
fi
if ! rabbitmqctl -q status >/dev/null 2>&1; then
  rabbitmq-server -detached
fi
# await_startup fails at once while the node is not yet reachable: try again for up to a minute
for i in $(seq 60); do
  rabbitmqctl -q await_startup >/dev/null 2>&1 && exit 0
  sleep 1
done
rabbitmqctl await_startup
