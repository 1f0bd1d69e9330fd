# Stand-in for DynamoDB and S3: starts moto_server on a free port of 127.0.0.1 and creates the
# tables and buckets of src/tables.json. Source it: it exports AWS_ENDPOINT_URL, AWS_REGION, a key
# pair and MOTO_PID (kill "$MOTO_PID" to stop it).
MOTO_PORT=$(python3 -c 'import socket; s = socket.socket(); s.bind(("127.0.0.1", 0)); print(s.getsockname()[1])')
moto_server -H 127.0.0.1 -p "$MOTO_PORT" > /tmp/moto-$MOTO_PORT.log 2>&1 &
export MOTO_PID=$! AWS_ENDPOINT_URL=http://127.0.0.1:$MOTO_PORT AWS_REGION=us-east-1 AWS_DEFAULT_REGION=us-east-1
export AWS_ACCESS_KEY_ID=${AWS_ACCESS_KEY_ID:-test} AWS_SECRET_ACCESS_KEY=${AWS_SECRET_ACCESS_KEY:-test}
python3 - "$(dirname "${BASH_SOURCE[0]}")/../src/tables.json" <<'PY'
import json, sys, time, boto3
schema = json.load(open(sys.argv[1]))
dynamodb, s3 = boto3.client("dynamodb"), boto3.client("s3")
for attempt in range(100):
    try:
        dynamodb.list_tables()
        break
    except Exception:
        time.sleep(0.2)
for table in schema["Tables"]:
    dynamodb.create_table(TableName=table["TableName"], BillingMode="PAY_PER_REQUEST",
        KeySchema=[{"AttributeName": table["HashKey"], "KeyType": "HASH"}, {"AttributeName": table["RangeKey"], "KeyType": "RANGE"}],
        AttributeDefinitions=[{"AttributeName": table[key], "AttributeType": "S"} for key in ("HashKey", "RangeKey")])
for bucket in schema["Buckets"]:
    s3.create_bucket(Bucket=bucket)
PY
