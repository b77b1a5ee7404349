#!/usr/bin/env bash
# Stand-in for cmd.exe running RabbitMQ's rabbitmqctl.bat: hands the arguments on to Debian's rabbitmqctl
# as the rabbitmq user, without the shell that Debian's wrapper would pass them through ('$' in a password).
# Unlike cmd.exe, nothing here expands '%', so the escape that QuoteArgument writes before one is undone.
escape='%%cd:~,'
arguments=()
for argument in "$@"; do
    arguments+=("${argument//"$escape"/}")
done

if [ -n "${ERLANG_HOME:-}" ]; then
    if [ ! -x "$ERLANG_HOME/bin/erl" ]; then
        echo "ERLANG_HOME not set correctly."
        exit 1
    fi
    PATH="$ERLANG_HOME/bin:$PATH"
fi

exec runuser -u rabbitmq -- /usr/lib/rabbitmq/bin/rabbitmqctl "${arguments[@]}"
